using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ZaldaDex.Core;
using ZaldaDex.Expenses.Data;
using ZaldaDex.Expenses.Pages;

namespace ZaldaDex.Expenses;

/// <summary>The one window: a bar with the way home and to the account, a message line, and the page shown.</summary>
public sealed class MainWindow : Window
{
    private readonly ContentControl page = new();
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0) };
    private Control home;

    public MainWindow()
    {
        Title = L10n.L("app_title");
        Width = 900;
        Height = 720;
        var bar = Ui.Row(8, Ui.Plain(L10n.L("home"), (_, _) => OpenHome()), Ui.Plain(L10n.L("dq_account"), (_, _) => Show("account")));
        bar.Margin = new Thickness(24, 12);
        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(message, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(message);
        dock.Children.Add(page);
        Content = dock;
        home = Home();
        page.Content = home;
        KeyDown += (_, e) => { if (e.Key == Key.F5 && page.Content is IReloadable shown) shown.Reload(); };
        Opened += async (_, _) =>
        {
            if (!App.Demo && await UpdateInfo.CheckAsync(App.Account, App.Version) is { } info) await UpdateWindow.ShowAsync(this, info);
        };
    }

    /// <summary>The group list for who is signed in (anybody in demo mode), else the way in.</summary>
    private Control Home() => App.Demo || App.Account.Profile is not null ? new GroupsPage(this) : new SignedOutPage(this);

    public void OpenGroup(int id) => page.Content = new GroupPage(this, id);

    public void OpenHome()
    {
        page.Content = home;
        (home as IReloadable)?.Reload();
    }

    /// <summary>"account", or home for any other name.</summary>
    public void Show(string name)
    {
        if (name == "account") page.Content = new AccountPage(this);
        else OpenHome();
    }

    /// <summary>Rebuild the home page for who is signed in now.</summary>
    public Task LoadGroupsAsync()
    {
        var shown = page.Content == home;
        home = Home();
        if (shown) page.Content = home;
        return Task.CompletedTask;
    }

    public void Say(string? text, bool error = false)
    {
        message.Text = text;
        if (error) message.Foreground = Ui.BalanceBrush(-1);
        else message.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>Says how a write went: true when it went through.</summary>
    public bool Said(ExpensesApi.Result r, string? success = null)
    {
        if (r.Ok)
        {
            if (success is not null) Say(success);
            return true;
        }
        Say(r.Error ?? L10n.L("request_failed"), true);
        return false;
    }

    /// <summary>The value after name on the command line, null without one.</summary>
    public static string? StartArgument(string name)
    {
        var i = Array.IndexOf(App.Arguments, name);
        return i >= 0 && i + 1 < App.Arguments.Length ? App.Arguments[i + 1] : null;
    }
}
