/*
 * Builds the account screen as a stack of cards. The profile card shows the signed-in user with a
 * sign-out button, or the sign-in panel for a guest. The appearance card offers theme radio
 * buttons, and the last card shows the app and API versions. After signing in or out, groups are
 * reloaded and the "account" page is shown again. The theme is stored in settings under "theme",
 * where "automatic" is kept as null.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using ZaldaDex.Core;

namespace ZaldaDex.Expenses.Pages;

/// <summary>Profile, sign-in, and the appearance setting.</summary>
public sealed class AccountPage : UserControl
{
    private readonly MainWindow window;

    public AccountPage(MainWindow window)
    {
        this.window = window;
        Content = Ui.Page(Ui.Stack(16,
            Ui.Title(L10n.L("dq_account")),
            ProfileCard(),
            AppearanceCard(),
            Ui.Card(Ui.Stack(4,
                Ui.Strong(L10n.L("version")),
                Ui.Body($"{App.Version} ({App.Account.Api.Version})", true)))));
    }

    /// <summary>
    /// Static, so callers without a page instance can build it. The first callback signs in through
    /// the account and reports the result. The second skips SignInAsync and treats sign-in as
    /// already successful.
    /// </summary>
    public static StackPanel Panel(MainWindow window)
        => SignInPanel.Create(App.Account, async (signUp, with) =>
        {
            var ok = await App.Account.SignInAsync(signUp, L10n.L("account_browser_done_title"),
                L10n.L("account_browser_done_text"), with);
            await AfterSignInAsync(window, ok);
        }, () => AfterSignInAsync(window, true));

    private static async Task AfterSignInAsync(MainWindow window, bool ok)
    {
        // Profile settings are applied only when sign-in succeeded and a profile exists. A profile
        // theme of "automatic" is stored as null, matching how AppearanceCard reads a null setting
        // as "automatic".
        if (ok && App.Account.Profile is { } profile)
        {
            App.Settings.Set("theme", profile.Theme == "automatic" ? null : profile.Theme);
            L10n.Use(profile.Language);
            App.ApplyTheme();
        }
        // The second argument is true only on failure. On success, a missing profile name becomes
        // an empty string.
        window.Say(ok
            ? L10n.L("account_signed_in", App.Account.Profile?.Name ?? "")
            : L10n.L("account_sign_in_failed"), !ok);
        // Groups are reloaded for the new account before the page is shown.
        await window.LoadGroupsAsync();
        window.Show("account");
    }

    private Control ProfileCard()
    {
        if (App.Account.Profile is { } profile)
        {
            return Ui.Card(Ui.Stack(6,
                Ui.Subtitle(profile.Name),
                Ui.Body(profile.Email, true),
                Ui.Plain(L10n.L("account_sign_out"), async (_, _) =>
                {
                    // Cancelling the confirmation leaves the user signed in and changes nothing.
                    if (!await Dialogs.ConfirmAsync(window, L10n.L("account_sign_out_text"), L10n.L("account_sign_out"))) return;
                    await App.Account.SignOutAsync();
                    await window.LoadGroupsAsync();
                    window.Show("account");
                })));
        }
        return Ui.Card(Ui.Stack(6, Ui.Subtitle(L10n.L("account_guest")), Panel(window)));
    }

    private Control AppearanceCard()
    {
        var stack = Ui.Stack(6, Ui.Strong(L10n.L("appearance")));
        var current = App.Settings.Get("theme") ?? "automatic";
        var themes = new[]
        {
            ("automatic", "dq_theme_automatic"),
            ("light", "dq_theme_light"),
            ("dark", "dq_theme_dark"),
        };
        foreach (var (key, label) in themes)
        {
            var item = new RadioButton { Content = L10n.L(label), GroupName = "theme", IsChecked = current == key };
            item.IsCheckedChanged += (_, _) =>
            {
                // The handler runs for buttons being unchecked as well as checked, so only the
                // newly checked one acts. It also skips a key that already matches the stored
                // value.
                if (item.IsChecked != true || key == (App.Settings.Get("theme") ?? "automatic")) return;
                App.Settings.Set("theme", key == "automatic" ? null : key);
                App.ApplyTheme();
            };
            stack.Children.Add(item);
        }
        return Ui.Card(stack);
    }
}
