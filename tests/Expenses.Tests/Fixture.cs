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
        settings.Set("server", Address.Value);
        var account = new Account(settings);
        var email = $"{Guid.NewGuid():N}@test.example";
        Assert.True(Wait(account.SignInAsync(true, "", "", email)));
        if (paid) Store.MarkPaid(email);
        return (account, new ExpensesApi(account), email);
    }

    /// <summary>The program's own account signed up and paid; returns its ExpensesApi.</summary>
    public static ExpensesApi SignedIn()
    {
        App.Settings.Set("server", Address.Value);
        var email = $"{Guid.NewGuid():N}@test.example";
        Assert.True(Wait(App.Account.SignInAsync(true, "", "", email)));
        Store.MarkPaid(email);
        return App.Api;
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

    public static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    public static bool Shows(ILogical root, string text) => All<TextBlock>(root).Any(t => t.Text?.Contains(text) == true);

    public static void Click(ILogical root, string label)
    {
        Button? button = null;
        Until(() => (button = All<Button>(root).LastOrDefault(b => b.Content as string == label && b.IsEffectivelyVisible)) is not null);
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

    /// <summary>The dialog window open over the window.</summary>
    public static Window Dialog(Window window)
    {
        Until(() => window.OwnedWindows.Count > 0);
        return window.OwnedWindows[^1];
    }
}
