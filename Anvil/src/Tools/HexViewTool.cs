/*
 * Registers a hex viewer that implements ITool directly rather than TextTool, so it builds its own
 * view: CreateView returns a new HexViewPane holding this tool.
 */
using System.Windows;
using System.Windows.Controls;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>A hex view of any file, byte by byte.</summary>
public sealed class HexViewTool : ITool
{
    public string Id => "hexview";
    public string Name => "Hex viewer";
    public string Category => "Files";
    public string Glyph => "\uE7C3";
    public string Summary => "Look inside any file, of any size, byte by byte";
    public string[] Keywords => ["hex dump", "binary", "bytes", "file", "xxd", "inspect", "magic number"];

    public ToolView CreateView() => new HexViewPane { Tool = this };
}
