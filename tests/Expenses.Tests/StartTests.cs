/*
 * Headless Avalonia tests open the app window through the fixture and wait on what it shows,
 * covering the signed-out start, demo mode with command-line arguments, and reloading with F5,
 * along with one plain test of UpdateInfo.CheckAsync. App.Demo, App.Arguments and the account are
 * static app state, so each test sets what it needs first and the demo test restores its settings
 * afterwards.
 */
using Avalonia.Headless;
using Avalonia.Input;
using ZaldaDex.Core;
using ZaldaDex.Expenses.Pages;
using static ZaldaDex.Core.L10n;
using static ZaldaDex.Expenses.Tests.Fixture;

namespace ZaldaDex.Expenses.Tests;

/// <summary>The start: signed out, demo mode, the update check, and reloading the page shown.</summary>
public class StartTests
{
    [AvaloniaFact]
    public void SignedOutStartShowsTheSignedOutPage()
    {
        // Signing out first makes the start independent of earlier tests.
        Wait(App.Account.SignOutAsync());
        var window = Open();
        Assert.Single(All<SignedOutPage>(window));
    }

    [AvaloniaFact]
    public void DemoModeListsTheDemoGroupAndOpensItOnTheTabGiven()
    {
        Wait(App.Account.SignOutAsync());
        (App.Demo, App.Arguments) = (true, ["--demo", "--tab", "stats"]);
        try
        {
            var window = Open();
            Until(() => Shows(window, "Lisbon trip"));
            Press(window, "Lisbon trip");
            Until(() => Shows(window, L("stats_by_person")));
            Assert.True(Shows(window, Ui.Money(348, "EUR")));
        }
        finally
        {
            (App.Demo, App.Arguments) = (false, []);
        }
    }

    [Fact]
    public async Task UpdateCheckKeepsTheNewerEntries()
    {
        var account = NewAccount().Account;
        var update = (await UpdateInfo.CheckAsync(account, "0.9.0"))!;
        // Only versions newer than 0.9.0 are kept, newest first.
        Assert.Equal(["1.0.0", "0.9.5"], update.NewEntries.Select(r => r.Version));
        Assert.True(update.Required);
        Assert.Equal("https://expenses.example/download/1.0.0", update.Latest.Url);
        // From 0.9.5 the one newer entry doesn't make the update required.
        Assert.False((await UpdateInfo.CheckAsync(account, "0.9.5"))!.Required);
        Assert.Null(await UpdateInfo.CheckAsync(account, App.Version));
        var settings = new Settings(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
        settings.Set("server", "http://127.0.0.1:1");
        // A temporary settings file points the account at a port nothing answers on, and the
        // failed check yields null instead of throwing.
        Assert.Null(await UpdateInfo.CheckAsync(new Account(settings), "0.9.0"));
    }

    [AvaloniaFact]
    public void F5ReloadsTheGroupPage()
    {
        var (id, m) = NewGroup();
        var window = OpenGroup(id);
        Until(() => Shows(window, L("no_expenses")));
        // The expense is written through the fixture, not through the window, so it shows only
        // after the F5 reload.
        Spend(id, "Late snack", 4, m[0], m[0]);
        window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Until(() => Shows(window, "Late snack"));
    }
}
