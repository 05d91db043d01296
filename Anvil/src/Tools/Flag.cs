/*
 * An on/off option; Args.Flag counts it set only when its stored value is true.
 */
namespace Anvil.Tools;
public sealed record Flag(string Id, string Label, bool Default = false) : Opt(Id, Label);
