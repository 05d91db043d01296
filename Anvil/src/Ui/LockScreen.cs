using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Anvil.Sys;
using Mint.Client;

namespace Anvil.Ui;

/// <summary>
/// What the window shows in place of the tools while the licence stops Anvil: why, a box for a
/// licence key, and the way to the store.
/// </summary>
public sealed class LockScreen : Border
{
    private readonly TextBlock _status = Kit.T("", 14, Kit.Dim, wrap: true);
    private readonly TextBlock _rejected = Kit.T("A licence file was found on this PC, but it did not pass its checks.", 13, Kit.Watch, wrap: true);

    public LockScreen()
    {
        var links = Kit.Line2(Kit.Link("Buy a licence", () => Open(Licensing.StoreUrl)),
            Kit.Link("Manage your licence", () => Open(Licensing.ManageUrl)));
        Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                MaxWidth = 560, Margin = new Thickness(40), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Kit.Stack(14, MainWindow.Logo(56), Kit.T("Anvil has stopped", 24, bold: true), _status, _rejected,
                    Kit.T("Enter a licence key to carry on. Everything you set up is kept.", 13.5, wrap: true),
                    KeyEntry(null), links),
            },
        };
        Render();
    }

    /// <summary>Brings the screen up to the licence status as it is now.</summary>
    public void Render()
    {
        var status = Licensing.Status;
        Background = Kit.Bg;
        _status.Text = status.Message.Length > 0 ? status.Message : Licensing.ShortLabel(status);
        _rejected.Visibility = status.LicenceFileRejected ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A licence key box, its button and a line for the answer. The key goes to the licensing
    /// client, and only a status it answers Licensed is handed on to Licensing; accepted runs after.
    /// </summary>
    internal static StackPanel KeyEntry(Action? accepted)
    {
        var box = Kit.Input(340);
        box.FontFamily = CodeBox.Mono;
        var answer = Kit.T("", 12.5, Kit.Dim, wrap: true);
        Button use = null!;
        use = Kit.Btn("Use this key", Activate, primary: true);
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Activate(); } };
        return Kit.Stack(8, Kit.Line2(box, use), answer);

        async void Activate()
        {
            var key = box.Text.Trim();
            if (key.Length == 0) { answer.Foreground = Kit.Dim; answer.Text = "Paste the key from your purchase email first."; return; }
            use.IsEnabled = false;
            answer.Foreground = Kit.Dim;
            answer.Text = "Checking the key…";
            try
            {
                var status = (await Licensing.Client.ActivateAsync(key, default)).Status;
                var ok = status.State == LicenceState.Licensed;
                Log.Write(ok ? "Licence key accepted." : "Licence key refused.");
                answer.Foreground = ok ? Kit.Good : Kit.Bad;
                answer.Text = ok ? "Thank you. Anvil is licensed on this PC." : status.Message;
                if (!ok) return;
                box.Clear();
                Licensing.Set(status);
                accepted?.Invoke();
            }
            catch (MintUnreachableException)
            {
                answer.Foreground = Kit.Watch;
                answer.Text = "The licence server could not be reached. Check the connection and try again.";
            }
            finally { use.IsEnabled = true; }
        }
    }

    /// <summary>Opens a web address in the default browser.</summary>
    internal static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Problem("Open link", ex); }
    }
}
