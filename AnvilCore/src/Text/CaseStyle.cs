/*
 * Enumerates nine identifier and text casing styles, such as camel, snake, kebab and title case.
 */
namespace Anvil.Core.Text;

public enum CaseStyle { Camel, Pascal, Snake, Kebab, Constant, Title, Sentence, Upper, Lower }
