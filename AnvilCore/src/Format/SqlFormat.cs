/*
 * Enumerates SQL token categories and three keyword-case choices: upper, lower or preserved.
 */
namespace Anvil.Core.Format;

public enum SqlTokenKind { Word, Number, String, QuotedName, LineComment, BlockComment, Operator, Punctuation }
public enum SqlKeywordCase { Upper, Lower, Preserve }
