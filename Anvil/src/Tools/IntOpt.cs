/*
 * An integer option with Min and Max bounds; Args.Int gives 0 when its value is unset or not an
 * int.
 */
using Anvil.Ui;
namespace Anvil.Tools;
public sealed record IntOpt(string Id, string Label, int Default, int Min, int Max) : Opt(Id, Label);
