using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ZaldaDex.Core;
using ZaldaDex.Expenses.Data;

namespace ZaldaDex.Expenses;

/// <summary>The application: the services every page shares, the theme, and the start.</summary>
public sealed class App : Application
{
    public static Settings Settings { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ZaldaDex.Expenses", "settings.json"));
    public static Account Account { get; } = new(Settings);
    public static ExpensesApi Api { get; } = new(Account);
    public static string Version => typeof(App).Assembly.GetName().Version!.ToString(3);

    /// <summary>The command line: --demo, and --tab NAME for the group pages.</summary>
    public static string[] Arguments { get; set; } = [];

    /// <summary>Store screenshots: every read answers from the demo table, with no network.</summary>
    public static bool Demo { get; set; }

    private static JsonNode? demoTable;

    /// <summary>The demo table's reply for a read path without "/app/", null when it has none.</summary>
    public static JsonNode? DemoPart(string path)
    {
        demoTable ??= JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "demo.json")));
        return demoTable![path];
    }

    /// <summary>The setting "theme": null follows the system, else "light" or "dark".</summary>
    public static void ApplyTheme()
    {
        if (Current is { } app)
            app.RequestedThemeVariant = Settings.Get("theme") switch
            {
                "light" => ThemeVariant.Light,
                "dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
    }

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        L10n.Use(Account.Profile?.Language ?? "en");
        ApplyTheme();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();

    [STAThread]
    public static void Main(string[] args)
    {
        Arguments = args;
        Demo = args.Contains("--demo");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
}
