using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Anvil.Core.View;

namespace Anvil.Tools;

public sealed partial class MarkdownPreview
{
    /// <summary>
    /// A picture in the text. One carried in the document (data:) or on this PC is shown at once; one on the internet
    /// is held back as a marker in <see cref="_blocked"/> until the reader allows it; anything else stays a marker.
    /// </summary>
    UIElement Picture(MdImage i)
    {
        string url = i.Target.Url;
        string name = string.IsNullOrWhiteSpace(i.Alt) ? url : i.Alt;
        var image = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, ToolTip = string.IsNullOrEmpty(i.Title) ? name : i.Title };
        try
        {
            byte[]? bytes = i.Target.Kind == MdTargetKind.Data ? FromData(url)
                : i.Target.Kind == MdTargetKind.LocalPath && LocalFile(url) is { } path && new FileInfo(path).Length <= MaxPictureBytes
                    ? File.ReadAllBytes(path) : null;
            if (bytes is not null) { image.Source = Decode(bytes); return image; }
        }
        catch { /* a picture that cannot be read stays a marker */ }

        if (!i.Target.IsRemote) return Marker("Picture not shown: " + name);
        var marker = Marker("Picture on the internet, not loaded: " + name);
        _blocked.Add((image, marker, url));
        var place = new Grid();
        place.Children.Add(image);
        place.Children.Add(marker);
        return place;
    }
}
