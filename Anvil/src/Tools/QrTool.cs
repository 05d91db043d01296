/*
 * Turns text into a QR code. The text and the chosen error correction become a module matrix,
 * which is rendered as PNG bytes or as SVG markup. In PNG mode the bytes are both saved and shown
 * through QrView. QrView lays out the picture that Bytes.Picture builds from those bytes and keeps
 * the squares sharp when scaled. Both modes read the same option ids through Options.
 */
using System.Windows;
using System.Windows.Controls;
using Anvil.Core.Generate;
using Anvil.Ui;

namespace Anvil.Tools;

/// <summary>A QR code from text: the code drawn for the screen, saved as PNG or SVG.</summary>
public sealed class QrTool : TextTool
{
    public override string Id => "qr";
    public override string Name => "QR code";
    public override string Category => "Generate";
    public override string Glyph => "\uED14";
    public override string Summary => "Make a QR code from text and save it as PNG or SVG";
    public override string[] Keywords => ["qrcode", "barcode", "2d code", "scan", "png", "svg"];

    /// <summary>
    /// Medium is listed first and also catches any unknown id in Options. Squares are 1 to 64
    /// pixels, and the border is 0 to 20 squares with a default of 4.
    /// </summary>
    private static readonly Opt[] Shape =
    [
        new Choice("ecc", "Error correction", [("m", "Medium (15%)"), ("l", "Low (7%)"), ("q", "Quartile (25%)"), ("h", "High (30%)")]),
        new IntOpt("size", "Pixels per square", 8, 1, 64),
        new IntOpt("quiet", "Border squares", 4, 0, 20),
    ];

    private static QrOptions Options(Args a) => new(
        a.Choice("ecc") switch { "l" => QrErrorCorrection.Low, "q" => QrErrorCorrection.Quartile, "h" => QrErrorCorrection.High, _ => QrErrorCorrection.Medium },
        a.Int("size"), a.Int("quiet"));

    protected override Spec Build() => new()
    {
        Sample = "https://example.invalid/anvil",
        Modes =
        [
            new Mode
            {
                Id = "png", Label = "PNG", InputTitle = "Text to put in the code", OutputTitle = "QR code (Save writes the PNG)",
                Options = Shape,
                Run = a =>
                {
                    var options = Options(a);
                    var matrix = QrCodes.Matrix(a.Text, options.ErrorCorrection);
                    var png = QrCodes.Png(matrix, options);
                    // The border is counted on both sides. A 25-square matrix with a border of 4
                    // and 8 pixels per square gives (25 + 8) × 8 = 264 pixels a side.
                    var pixels = (matrix.Size + (2 * options.QuietZone)) * options.ModuleSize;
                    // Text is empty because the output is the picture. View is a factory, so a
                    // QrView is built from the same PNG bytes that Save writes.
                    return new Result
                    {
                        Info = $"Version {matrix.Version}, {matrix.Size} x {matrix.Size} squares, {pixels} x {pixels} pixels",
                        Text = "",
                        Binary = png,
                        BinaryName = "qr-code.png",
                        View = () => new QrView(png),
                    };
                },
            },
            new Mode
            {
                Id = "svg", Label = "SVG", InputTitle = "Text to put in the code", OutputTitle = "SVG",
                OutputSyntax = "xml", SaveExt = "svg", Options = Shape,
                Run = a =>
                {
                    var matrix = QrCodes.Matrix(a.Text, Options(a).ErrorCorrection);
                    return Result.Of(QrCodes.Svg(matrix, Options(a)), $"Version {matrix.Version}, {matrix.Size} x {matrix.Size} squares");
                },
            },
        ],
    };
}

/// <summary>The finished code shown at a size you can scan, with its squares kept sharp.</summary>
public sealed class QrView : Border
{
    public QrView(byte[] png)
    {
        Padding = new Thickness(16);
        var boxed = Bytes.Picture(png, "QR code");
        // When Bytes.Picture returns null, a dim message is shown instead of a picture.
        Child = boxed != null ? Unbox(boxed) : Kit.T("The picture could not be drawn.", 13, Kit.Dim);
    }

    private static FrameworkElement Unbox(FrameworkElement boxed)
    {
        // The image is adjusted only when the picture has the layout matched here: a Border whose
        // child is a StackPanel starting with an Image. Any other shape gets only the alignment
        // below.
        if (boxed is Border { Child: StackPanel { Children: [Image image, ..] } } && image != null)
        {
            image.MaxHeight = 520;
            // Nearest-neighbour scaling keeps each square's edges crisp instead of blurring them.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        }
        // Left and top alignment keep the picture at its own size rather than stretched across the
        // pane.
        boxed.HorizontalAlignment = HorizontalAlignment.Left;
        boxed.VerticalAlignment = VerticalAlignment.Top;
        return boxed;
    }
}
