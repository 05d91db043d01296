/*
 * Eol names a single line ending, while EolKind adds None and Mixed for text with no endings or
 * several kinds.
 */
namespace Anvil.Core.Text;

public enum Eol { Lf, CrLf, Cr }
public enum EolKind { None, Lf, CrLf, Cr, Mixed }
