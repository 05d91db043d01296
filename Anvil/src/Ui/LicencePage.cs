/*
 * Shows the licence state, a key entry box, store links and update news, building the layout once
 * in the constructor and refreshing it in Shown from Licensing.Status and Licensing.PendingUpdate.
 * The key box is handed Shown as its callback, so an accepted key redraws the page with the new
 * status.
 */
using System.Windows;
using System.Windows.Controls;

namespace Anvil.Ui;

/// <summary>The licence on this PC, a box for a key, the way to manage it, and an update when one is waiting.</summary>
public sealed class LicencePage : PageBase
{
    private readonly TextBlock _state = Kit.T("", 16, bold: true), _message = Kit.T("", 13, Kit.Dim, wrap: true);
    private readonly TextBlock _rejected = Kit.T("A licence file was found on this PC, but it did not pass its checks.", 13, Kit.Watch, wrap: true);
    private readonly StackPanel _update = new();

    public override string Title => "Licence";

    public LicencePage()
    {
        // KeyEntry runs Shown only after Licensing.Set has stored a Licensed status, so the labels
        // below are re-read at that point.
        Content = Kit.Stack(14,
            Kit.Titled("This PC", Kit.Stack(6, _state, _message, _rejected)),
            Kit.Titled("Enter a licence key", Kit.Stack(10,
                Kit.T("The key is in the email sent when you bought Anvil.", 13, Kit.Dim, wrap: true),
                LockScreen.KeyEntry(Shown))),
            Kit.Titled("Your licence", Kit.Stack(8,
                Kit.T("Move the licence to another PC, or see your purchases, on the Bratavio store.", 13, Kit.Dim, wrap: true),
                Kit.Link("Manage your licence", () => LockScreen.Open(Licensing.ManageUrl)),
                Kit.Link("Buy a licence", () => LockScreen.Open(Licensing.StoreUrl)))),
            Kit.Titled("Updates", _update));
    }

    public override void Shown()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        _state.Foreground = status.CanRun ? Kit.Fg : Kit.Watch;
        _message.Text = status.Message;
        // An empty message is collapsed rather than left as a blank line in the stack.
        _message.Visibility = status.Message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The rejected-file note depends only on LicenceFileRejected, so it can appear next to any
        // state label.
        _rejected.Visibility = status.LicenceFileRejected ? Visibility.Visible : Visibility.Collapsed;

        // Shown runs on every visit, so the old update entry is removed first; otherwise entries
        // would pile up.
        _update.Children.Clear();
        if (Licensing.PendingUpdate is { } update)
        {
            _update.Children.Add(Kit.Stack(10,
                Kit.T($"Anvil {update.Version} is available; this is {Licensing.Version}.", 13.5),
                Kit.T("Download it from the store, and Anvil closes so the installer can replace it.", 13, Kit.Dim, wrap: true),
                Kit.Btn("Download and close Anvil", () => { LockScreen.Open(Licensing.StoreUrl); App.QuitForUpdate(); }, primary: true)));
        }
        else _update.Children.Add(Kit.T($"Anvil {Licensing.Version}. While it is open, Anvil looks for a newer version every six hours.", 13, Kit.Dim, wrap: true));
    }
}
