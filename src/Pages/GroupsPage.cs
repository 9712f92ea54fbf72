/*
 * Lists the user's groups as clickable cards and offers actions to create a group, join one by
 * code, or open a demo. Reload fetches the list from App.Api into a field. Fill rebuilds the cards
 * from that field, filtered by the search box, so typing a search never calls the server. Create,
 * join and demo all pass their ExpensesApi.Result to OpenedAsync. It opens the group on success
 * and otherwise hands the result to the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ZaldaDex.Core;
using ZaldaDex.Expenses.Data;

namespace ZaldaDex.Expenses.Pages;

/// <summary>The home screen: every group you belong to, and the way into each.</summary>
public sealed class GroupsPage : UserControl, IReloadable
{
    private readonly MainWindow window;
    private readonly StackPanel list = new() { Spacing = 10 };
    private readonly TextBox search = new() { Watermark = L10n.L("search_groups"), IsVisible = false };
    /// <summary>
    /// The last successful fetch; Fill reads only this.
    /// </summary>
    private IReadOnlyList<GroupSummary> groups = [];

    public GroupsPage(MainWindow window)
    {
        this.window = window;
        search.TextChanged += delegate { Fill(); };
        Content = Ui.Page(Ui.Stack(16,
            Ui.Title(L10n.L("groups_title")),
            Ui.Row(8,
                Ui.Accent(L10n.L("new_group"), async delegate { await NewGroupAsync(); }),
                Ui.Plain(L10n.L("join_group"), async delegate { await JoinAsync(); })),
            search,
            list,
            Ui.Card(Ui.Stack(10,
                Ui.Body(L10n.L("demo_intro")),
                Ui.Plain(L10n.L("demo_create"), async delegate { await OpenedAsync(await App.Api.DemoAsync()); })))));
        Reload();
    }

    /// <summary>Asks the server anew.</summary>
    public async void Reload()
    {
        IReadOnlyList<GroupSummary>? fresh = await App.Api.GroupsAsync();
        if (fresh is null)
        {
            // Keep what we already had on a blip. A refusal from the server replaces it.
            string? refused = App.Api.Refused;
            // With groups already shown and no refusal, the old list stays. With nothing loaded
            // yet, or with any refusal, the list is replaced by a message and a retry button. An
            // empty refusal shows the generic load-failed text but still adds the subscribe
            // button.
            if (groups.Count == 0 || refused is not null)
            {
                groups = [];
                list.Children.Clear();
                list.Children.Add(Ui.Body(string.IsNullOrEmpty(refused) ? L10n.L("load_failed") : refused));
                if (refused is not null)
                {
                    string page = "https://shop.example" + (L10n.Language == "en" ? "" : "/" + L10n.Language);
                    list.Children.Add(Ui.Accent(L10n.L("subscribe_open"), delegate { Ui.Open(page); }));
                }
                list.Children.Add(Ui.Plain(L10n.L("retry"), delegate { Reload(); }));
            }
            return;
        }
        groups = fresh;
        // The search box only appears once there are more than three groups.
        search.IsVisible = groups.Count > 3;
        Fill();
    }

    /// <summary>
    /// Matches the trimmed query anywhere in a group name, ignoring case. An empty query shows
    /// every group.
    /// </summary>
    private void Fill()
    {
        list.Children.Clear();
        if (groups.Count == 0)
        {
            list.Children.Add(Ui.Body(L10n.L("groups_empty"), true));
        }
        string query = (search.Text ?? "").Trim();
        foreach (GroupSummary group in groups.Where(g => query.Length == 0 || g.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            TextBlock balance = Ui.Body(Ui.MyBalance(group.MyBalance, group.Currency));
            balance.Foreground = Ui.BalanceBrush(group.MyBalance);
            Border card = Ui.Card(Ui.Line(
                Ui.Stack(2,
                    Ui.Strong(Model.KindIcon(group.Kind) + "  " + group.Name),
                    Ui.Body(string.Join(" · ", L10n.L("kind_" + group.Kind), L10n.P("members_count", group.Members, group.Members), L10n.P("expenses_count", group.Expenses, group.Expenses)), true),
                    Ui.Body(L10n.L("total_spent", Ui.Money(group.Total, group.Currency)), true)),
                balance));
            card.Cursor = new Cursor(StandardCursorType.Hand);
            // The handler captures only the id, which it passes to window.OpenGroup when the card
            // is clicked.
            int id = group.Id;
            card.PointerPressed += delegate { window.OpenGroup(id); };
            list.Children.Add(card);
        }
    }

    private Task OpenedAsync(ExpensesApi.Result result)
    {
        // Opens the group only when the call succeeded and returned an id. Every other result goes
        // to window.Said.
        if (result.Ok && result.Id is int id)
        {
            window.OpenGroup(id);
        }
        else
        {
            window.Said(result);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is sent unless Save was pressed.
    /// </summary>
    private async Task NewGroupAsync()
    {
        GroupForm form = new();
        if (await form.Dialog(L10n.L("new_group")).ShowAsync(window) != DialogResult.Primary)
        {
            return;
        }
        await OpenedAsync(await App.Api.CreateGroupAsync(form.Name, form.Kind, form.Currency));
    }

    private async Task JoinAsync()
    {
        TextBox code = new() { Watermark = L10n.L("join_code"), MaxLength = 8 };
        DialogWindow dialog = new(L10n.L("join_group"), code, L10n.L("join"), L10n.L("cancel"), null, 400, 0);
        // A code that is not exactly eight characters after trimming is silently dropped, like a
        // cancel. A valid code is upper-cased before sending.
        if (await dialog.ShowAsync(window) != DialogResult.Primary || (code.Text ?? "").Trim().Length != 8)
        {
            return;
        }
        await OpenedAsync(await App.Api.JoinAsync((code.Text ?? "").Trim().ToUpperInvariant()));
    }
}
