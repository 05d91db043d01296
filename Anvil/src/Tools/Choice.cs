/*
 * A pick-one option of value and display pairs; Args.Choice reads its stored value, or empty when
 * unset.
 */
namespace Anvil.Tools;
public sealed record Choice(string Id, string Label, (string Value, string Display)[] Options, string Default = null!) : Opt(Id, Label);
