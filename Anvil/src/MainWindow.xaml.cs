/*
 * A tab keeps a list of tool-and-view steps and an index selecting the current one.
 */
using System.IO.Pipes;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Data.Sqlite;
using Mint.Client;
namespace Anvil;

public sealed record Step(Tools.ITool Tool, Tools.ToolView View);

public sealed class Tab
{
    public int At;

    public Border? Chip;
    public TextBlock? ChipGlyph, ChipText;
    /// <summary>
    /// Throws when At is outside Trail, including while Trail is empty.
    /// </summary>
    public Step Now => Trail[At];
    public readonly List<Step> Trail = [];
}
