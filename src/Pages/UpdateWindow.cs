/*
 * Shows the update dialog: a required-update notice when needed, then each new release's version
 * with bulleted notes, then instructions. Choosing the primary button opens the latest release's
 * URL.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using ZaldaDex.Core;

namespace ZaldaDex.Expenses.Pages;

public static class UpdateWindow
{
    public static async Task ShowAsync(Window owner, UpdateInfo info)
    {
        var body = Ui.Stack(8);
        if (info.Required) body.Children.Add(Ui.Strong(L10n.L("update_required")));
        // Releases and their notes appear in the order NewEntries gives them.
        foreach (var release in info.NewEntries)
        {
            body.Children.Add(Ui.Strong(L10n.L("update_version", release.Version)));
            foreach (var note in release.Notes) body.Children.Add(Ui.Body("• " + note, false));
        }
        body.Children.Add(Ui.Body(L10n.L("update_how"), true));
        // Only the primary button opens the download page; closing the dialog opens nothing.
        var choice = await new DialogWindow(L10n.L("update_title"), body,
            L10n.L("update_now"), L10n.L("close"), null, 560, 480).ShowAsync(owner);
        if (choice == DialogResult.Primary) Ui.Open(info.Latest.Url);
    }
}
