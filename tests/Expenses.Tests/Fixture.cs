using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ExpensesServer;
using ZaldaDex.Core;
using ZaldaDex.Expenses.Data;

[assembly: AvaloniaTestApplication(typeof(ZaldaDex.Expenses.Tests.Fixture))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaDex.Expenses.Tests;

/// <summary>What every test shares: settings in a new folder, the server stand-in in process on a
/// free loopback port, signed-up accounts, and the acts of a person on the window.</summary>
public static class Fixture
{
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    public static readonly Store Store = new();

    public static readonly Lazy<string> Address = new(() =>
    {
        var server = Server.Build(["--urls", "http://127.0.0.1:0"], Store);
        server.StartAsync().GetAwaiter().GetResult();
        return server.Urls.First();
    });

    /// <summary>A new account on the server stand-in, marked paid by the test unless paid is false.</summary>
    public static (Account Account, ExpensesApi Api, string Email) NewAccount(bool paid = true)
    {
        var settings = new Settings(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
        var account = new Account(settings);
        return (account, new ExpensesApi(account), SignUp(settings, account, paid));
    }

    /// <summary>The program's own account signed up, and marked paid unless paid is false.</summary>
    public static string SignedIn(bool paid = true) => SignUp(App.Settings, App.Account, paid);

    static string SignUp(Settings settings, Account account, bool paid)
    {
        settings.Set("server", Address.Value);
        var email = $"{Guid.NewGuid():N}@test.example";
        Assert.True(Wait(account.SignInAsync(true, "", "", email)));
        if (paid) Store.MarkPaid(email);
        return email;
    }

    /// <summary>A new group of the program's account with the guests named; its members, me first.</summary>
    public static (int Id, int[] Members) NewGroup(params string[] guests)
    {
        SignedIn();
        var id = Wait(App.Api.CreateGroupAsync("Trip", "trip", "EUR")).Id!.Value;
        foreach (var guest in guests) Wait(App.Api.AddGuestAsync(id, guest));
        return (id, Wait(App.Api.GroupAsync(id))!.Members.Select(m => m.Id).ToArray());
    }

    /// <summary>An expense split equally between forWhom.</summary>
    public static int Spend(int id, string title, double amount, int paidBy, params int[] forWhom)
        => Wait(App.Api.SaveExpenseAsync(id, null, Model.ExpenseBody(title, amount, paidBy, "equal",
            forWhom.ToDictionary(m => m, _ => "1"), "food", "2026-03-04", null))).Id!.Value;

    /// <summary>The window on the group's page, on the tab named.</summary>
    public static MainWindow OpenGroup(int id, string tab = "expenses")
    {
        var window = Open();
        window.OpenGroup(id);
        Until(() => Shows(window, "Trip"));
        Click(window, L10n.L("tab_" + tab));
        return window;
    }

    public static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>Runs the UI's jobs until done() holds, for ten seconds at most.</summary>
    public static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
    }

    public static T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        return task.Result;
    }

    public static void Wait(Task task) => Until(() => task.IsCompleted);

    public static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    public static bool Shows(ILogical root, string text) => All<TextBlock>(root).Any(t => t.Text?.Contains(text) == true);

    /// <summary>Clicks the button with the label: the nth of them, the last when nth is -1.</summary>
    public static void Click(ILogical root, string label, int nth = -1)
    {
        Button? button = null;
        Until(() => (button = All<Button>(root).Where(b => b.Content as string == label && b.IsEffectivelyVisible)
            .ElementAtOrDefault(nth < 0 ? ^1 : nth)) is not null);
        button!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A press of the left mouse button on the control.</summary>
    public static void Press(Window window, Control control)
    {
        control.RaiseEvent(new PointerPressedEventArgs(control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The newest dialog window open over the window.</summary>
    public static Window Dialog(Window window)
    {
        Window? dialog = null;
        Until(() => (dialog = window.OwnedWindows.LastOrDefault(d => d.IsVisible)) is not null);
        return dialog!;
    }

    /// <summary>Presses the text shown, as a click on its row.</summary>
    public static void Press(Window window, string text) => Press(window, All<TextBlock>(window).First(t => t.Text?.Contains(text) == true));
}
