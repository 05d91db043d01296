using Anvil.Ui;
namespace Anvil.Tools;
/// A free-text box: one line, or several (`Lines` > 1) for more than a word or two.
public sealed record TextOpt(
    string Id, string Label, string Default = "", string Hint = "", double Width = 220, int Lines = 1) : Opt(Id, Label);
