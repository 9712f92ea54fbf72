/*
 * Shows one expense group as a page with a header, a tab bar and a body panel that is cleared and
 * rebuilt for whichever tab is active. Reload fetches the group from App.Api, updates the header
 * and calls Fill, which hands off to one tab builder. The expenses, balances and members builders
 * draw from the cached data alone, while activity and stats fetch their own data and discard it if
 * the user has moved to another tab meanwhile. Every write action goes through Write or
 * window.Said, and a successful result triggers Reload so the page redraws from fresh data.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldaDex.Expenses.Data;
using static ZaldaDex.Core.L10n;

namespace ZaldaDex.Expenses.Pages;

/// <summary>
/// One group: expenses, balances, activity, stats, members. Sub-views are rebuilt into the shell on
/// demand; the group data itself is loaded once per visit.
/// </summary>
public sealed class GroupPage : UserControl, IReloadable
{
    /// <summary>
    /// Each name is both the suffix of its "tab_" localization key for the button label and the
    /// value Fill switches on; the array order sets the button order.
    /// </summary>
    private static readonly string[] Tabs = { "expenses", "balances", "activity", "stats", "members" };

    /// <summary>
    /// Returns false for null and for any string not in Tabs, so an unknown start argument leaves
    /// the default tab in place.
    /// </summary>
    public static bool IsTab(string? name) => name is not null && Tabs.Contains(name);

    private readonly MainWindow window;
    private readonly int groupId;
    private readonly TextBlock title;
    private readonly TextBlock balance;
    private readonly StackPanel body;
    private readonly TextBox search;
    private readonly StackPanel bar;
    /// <summary>
    /// The toggle buttons are kept so a click can set every other one unchecked, which gives
    /// radio-like behaviour to buttons that do not group themselves.
    /// </summary>
    private readonly List<ToggleButton> barButtons = [];
    /// <summary>
    /// Stays null until the first successful fetch; Fill returns early while it is null, and every
    /// tab builder relies on that with the null-forgiving operator.
    /// </summary>
    private GroupData? data;
    /// <summary>
    /// The async tab builders compare against this after their await, so it must always name the
    /// tab that is currently shown.
    /// </summary>
    private string tab = "expenses";

    public GroupPage(MainWindow window, int groupId)
    {
        this.window = window;
        this.groupId = groupId;
        // Store screenshots open on a chosen tab; real navigation never sees the switch.
        var wanted = App.Demo ? MainWindow.StartArgument("--tab") : null;
        if (IsTab(wanted)) tab = wanted!;

        title = Ui.Title("");
        balance = new TextBlock { FontWeight = FontWeight.SemiBold };
        body = new StackPanel { Spacing = 10 };
        search = new TextBox { Watermark = L("search_expenses") };
        bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        foreach (var name in Tabs)
        {
            var b = new ToggleButton { Content = L("tab_" + name), IsChecked = name == tab };
            b.Click += (_, _) =>
            {
                tab = name;
                // Setting every button explicitly leaves exactly one checked, including the
                // clicked one when a second click on the active tab would otherwise toggle it off.
                foreach (var other in barButtons) other.IsChecked = other == b;
                // Redraws from the cached data without refetching the group; only activity and
                // stats make their own request.
                Fill();
            };
            barButtons.Add(b);
            bar.Children.Add(b);
        }

        // Other tabs ignore typing; the filter is reapplied when the expenses tab is drawn again.
        // The redraw takes the box out of the tree, so it gets the focus back for the next key.
        search.TextChanged += (_, _) => { if (tab == "expenses") { FillExpenses(); search.Focus(); } };

        // The tab bar sits in a horizontal-only scroller, so on a narrow window it stays one row
        // and scrolls sideways instead of wrapping.
        Content = Ui.Page(Ui.Stack(12, title, balance, new ScrollViewer
        {
            Content = bar, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        }, body));
        // Reload is async void, so the constructor returns at once and the body stays empty until
        // the fetch completes.
        Reload();
    }

    /// <summary>Fetch the group, then show the tab. Called on open and after every change.</summary>
    public async void Reload()
    {
        var fresh = await App.Api.GroupAsync(groupId);
        // A null result is treated as a failed load.
        if (fresh is null)
        {
            if (data is null) // never loaded — say so, and offer the way back in
            {
                body.Children.Clear();
                body.Children.Add(Ui.Body(L("load_failed"), accent: false));
                body.Children.Add(Ui.Plain(L("retry"), (_, _) => Reload()));
            }
            // When data was already loaded, a failed refresh keeps the previous view unchanged and
            // shows no message.
            return;
        }
        data = fresh;
        // The header is rebuilt on every successful load, so renames made in settings appear after
        // the Reload that follows.
        title.Text = Model.KindIcon(data.Group.Kind) + "  " + data.Group.Name;
        balance.Text = Ui.MyBalance(data.MyBalance, data.Group.Currency);
        balance.Foreground = Ui.BalanceBrush(data.MyBalance);
        Fill();
    }

    private void Fill()
    {
        // Guards the tab buttons, which can be clicked before the first load has finished.
        if (data is null) return;
        switch (tab)
        {
            case "balances": FillBalances(); break;
            case "activity": _ = FillActivityAsync(); break;
            case "stats": _ = FillStatsAsync(); break;
            case "members": FillMembers(); break;
            // The default branch covers "expenses" and any unexpected tab value.
            default: FillExpenses(); break;
        }
    }

    /// <summary>
    /// Ids with no matching member, such as removed members, show the "former_member" text instead
    /// of failing.
    /// </summary>
    private string MemberName(int id) => data?.Member(id)?.Name ?? L("former_member");
    /// <summary>
    /// The "EUR" fallback applies only while no data is loaded.
    /// </summary>
    private string Currency => data?.Group.Currency ?? "EUR";

    /// <summary>
    /// Awaits the API call, lets window.Said report the result with the optional success text, and
    /// reloads only when Said returns true.
    /// </summary>
    private async Task Write(Task<ExpensesApi.Result> call, string? success = null)
    {
        if (window.Said(await call, success)) Reload();
    }

    private void FillExpenses()
    {
        // The local copy is captured by the click handlers below, so a handler uses the snapshot
        // it was drawn with even after a Reload replaces this.data.
        var data = this.data!;
        body.Children.Clear();
        body.Children.Add(Ui.Accent(L("add_expense"), async (_, _) =>
        {
            if (await ExpenseDialogs.FormAsync(window, data)) Reload();
        }));

        // With no expenses the search box is not added, so searching is offered only when there is
        // something to filter.
        if (data.Expenses.Count == 0)
        {
            body.Children.Add(Ui.Body(L("no_expenses"), accent: true));
            return;
        }
        // The same TextBox instance is re-added on each redraw after Clear removed it, so its text
        // carries over between redraws.
        body.Children.Add(search);
        // An empty or whitespace query matches everything. Otherwise an expense matches if its
        // title or its localized category label contains the query, ignoring case under the
        // current culture.
        var q = (search.Text ?? "").Trim();
        var expenses = data.Expenses
            .Where(e => q.Length == 0 || e.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || L("cat_" + e.Category).Contains(q, StringComparison.CurrentCultureIgnoreCase));
        // GroupBy keeps the order in which each SpentOn value first appears. Two expenses on the
        // same day that are not next to each other in the list still end up under the first header
        // for that day.
        foreach (var day in expenses.GroupBy(e => e.SpentOn))
        {
            body.Children.Add(Ui.Strong(Ui.Day(day.Key)));
            foreach (var e in day)
            {
                // Null when the current member has no share in the expense, which leaves the
                // right-hand amount blank.
                var share = e.Shares.FirstOrDefault(s => s.MemberId == data.MyMemberId);
                var row = Ui.Card(Ui.Line(
                    Ui.Stack(2, Ui.Strong(Model.CategoryIcon(e.Category) + "  " + e.Title),
                        Ui.Body(L("paid_line", MemberName(e.PaidBy), Ui.Money(e.Amount, Currency)), true)),
                    Ui.Body(share is null ? "" : Ui.Money(share.Amount, Currency), accent: false)));
                row.Cursor = new Cursor(StandardCursorType.Hand);
                // The id is copied so the handler opens this expense rather than depending on the
                // loop variable.
                var id = e.Id;
                row.PointerPressed += async (_, _) =>
                {
                    if (await ExpenseDialogs.DetailAsync(window, data, id)) Reload();
                };
                body.Children.Add(row);
            }
        }
    }

    private void FillBalances()
    {
        var data = this.data!;
        body.Children.Clear();
        // Members are listed if they are active or still carry a non-zero balance.
        // GetValueOrDefault returns 0 for an id missing from Balances, so a departed member with
        // no entry is hidden.
        foreach (var m in data.Members.Where(m => m.Active || data.Balances.GetValueOrDefault(m.Id) != 0))
        {
            var net = data.Balances.GetValueOrDefault(m.Id);
            var amount = Ui.Body(Ui.MemberBalance(net, Currency), accent: false);
            amount.Foreground = Ui.BalanceBrush(net);
            body.Children.Add(Ui.Line(Ui.Body(m.Name + (m.IsMe ? " (" + L("you") + ")" : ""), accent: false), amount));
        }

        body.Children.Add(Ui.Subtitle(L("settle_up")));
        if (data.Transfers.Count == 0) body.Children.Add(Ui.Body(L("all_settled"), accent: false));
        // Each suggested transfer gets a button that records it as a payment dated today for the
        // exact suggested amount, then reloads through Write.
        foreach (var t in data.Transfers)
        {
            body.Children.Add(Ui.Card(Ui.Stack(6,
                Ui.Body(L("transfer_line", MemberName(t.From), MemberName(t.To)), accent: false),
                Ui.Strong(Ui.Money(t.Amount, Currency)),
                Ui.Plain(L("record_payment"), async (_, _) =>
                    await Write(App.Api.AddPaymentAsync(groupId, t.From, t.To, t.Amount, Ui.Today), L("payment_recorded")))), 16));
        }

        body.Children.Add(Ui.Line(Ui.Subtitle(L("payments")), Ui.Plain(L("new_payment"), async (_, _) =>
        {
            if (await ExpenseDialogs.PaymentAsync(window, data)) Reload();
        })));
        if (data.Payments.Count == 0) body.Children.Add(Ui.Body(L("no_payments"), accent: false));
        foreach (var p in data.Payments)
        {
            var delete = Ui.Plain(L("delete"), async (_, _) =>
            {
                // Deleting a payment needs confirmation. The captured p.Id identifies the payment
                // even if the list has changed since it was drawn.
                if (await Dialogs.ConfirmAsync(window, L("delete_payment_confirm"), L("delete")))
                    await Write(App.Api.DeletePaymentAsync(groupId, p.Id), L("deleted"));
            });
            body.Children.Add(Ui.Line(Ui.Stack(2,
                Ui.Body($"{MemberName(p.From)} → {MemberName(p.To)} · {Ui.Money(p.Amount, Currency)}", accent: false),
                Ui.Body(string.Join(" · ", new[] { Ui.Day(p.PaidOn), p.Note }.Where(x => !string.IsNullOrEmpty(x))), true)), delete));
        }
    }

    private async Task FillActivityAsync()
    {
        var data = this.data!;
        // The old tab content stays on screen while the request runs, because body is cleared only
        // after the await.
        var items = await App.Api.ActivityAsync(groupId);
        // The user may have switched tabs during the await. Returning here stops a late reply from
        // overwriting another tab's body.
        if (tab != "activity") return;
        body.Children.Clear();
        if (items is null) { body.Children.Add(Ui.Body(L("load_failed"), accent: false)); return; }
        if (items.Count == 0) body.Children.Add(Ui.Body(L("no_activity"), accent: false));
        foreach (var a in items)
        {
            var who = data.Member(a.MemberId)?.Name ?? L("former_member");
            // Joins the title and the formatted amount, skipping whichever is missing. A title
            // with an amount gives "title · money", and an amount alone gives just the money text.
            var detail = string.Join(" · ", new[] { a.Title, a.Amount is { } n ? Ui.Money(n, Currency) : null }
                .Where(s => !string.IsNullOrEmpty(s)));
            // The join and leave messages name OtherId's member and fall back to the actor when
            // OtherId is not found. Unknown kinds show only the detail text.
            var line = a.Kind switch
            {
                "expense_added" => L("act_expense_added", who, detail),
                "expense_edited" => L("act_expense_edited", who, detail),
                "expense_deleted" => L("act_expense_deleted", who, detail),
                "payment_added" => L("act_payment_added", who, detail),
                "payment_deleted" => L("act_payment_deleted", who, detail),
                "comment_added" => L("act_comment_added", who, a.Title ?? ""),
                "member_joined" => L("act_member_joined", data.Member(a.OtherId)?.Name ?? who),
                "member_left" => L("act_member_left", data.Member(a.OtherId)?.Name ?? who),
                _ => detail,
            };
            var row = Ui.Stack(2, Ui.Body(line, accent: false), Ui.Body(Ui.Moment(a.CreatedAt), accent: true));
            // Only entries tied to an expense are clickable, and they open that expense's detail
            // dialog.
            if (a.ExpenseId is { } expense)
            {
                row.Cursor = new Cursor(StandardCursorType.Hand);
                row.PointerPressed += async (_, _) =>
                {
                    if (await ExpenseDialogs.DetailAsync(window, data, expense)) Reload();
                };
            }
            body.Children.Add(row);
        }
    }

    private async Task FillStatsAsync()
    {
        var data = this.data!;
        var s = await App.Api.StatsAsync(groupId);
        // Uses the same stale-result guard as the activity tab.
        if (tab != "stats") return;
        body.Children.Clear();
        if (s is null) { body.Children.Add(Ui.Body(L("load_failed"), accent: false)); return; }

        body.Children.Add(Ui.Body(L("stats_total"), accent: true));
        body.Children.Add(Ui.Title(Ui.Money(s.Total, Currency)));
        // Bars draws nothing, heading included, for an empty list, so categories or months with no
        // data leave no empty section.
        Bars(L("stats_by_category"), s.ByCategory.Select(c => (Model.CategoryIcon(c.Category) + " " + L("cat_" + c.Category), c.Sum)).ToList());
        Bars(L("stats_by_month"), s.ByMonth.Select(m => (MonthText(m.Month), m.Sum)).ToList());
        body.Children.Add(Ui.Subtitle(L("stats_by_person")));
        // Each ByMember entry is deconstructed into the member id, the amount paid and the
        // member's share.
        foreach (var (memberId, paid, share) in s.ByMember)
            body.Children.Add(Ui.Stack(2, Ui.Strong(data.Member(memberId)?.Name ?? L("former_member")),
                Ui.Body(L("stats_paid_share", Ui.Money(paid, Currency), Ui.Money(share, Currency)), accent: true)));
    }

    /// <summary>
    /// A value in exact "yyyy-MM" form is shown as the full month name and year in the UI Culture.
    /// Any other value is returned unchanged.
    /// </summary>
    private static string MonthText(string month) =>
        DateTime.TryParseExact(month, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("MMMM yyyy", Culture) : month;

    private void Bars(string heading, List<(string Name, double Sum)> rows)
    {
        if (rows.Count == 0) return;
        // The 0.01 floor prevents division by zero when every sum is zero, in which case all bars
        // show 0. Bars scale to the largest row: sums of 50 and 200 give values 25 and 100.
        var max = Math.Max(0.01, rows.Max(r => r.Sum));
        body.Children.Add(Ui.Subtitle(heading));
        foreach (var (name, sum) in rows)
            body.Children.Add(Ui.Stack(2, Ui.Line(Ui.Body(name, accent: false), Ui.Body(Ui.Money(sum, Currency), accent: false)),
                new ProgressBar { Value = sum / max * 100, Maximum = 100 }));
    }

    private void FillMembers()
    {
        var data = this.data!;
        body.Children.Clear();

        var share = Ui.Accent(L("share_invite"), async (_, _) =>
        {
            // If no clipboard is available, nothing is copied but the URL is still shown through
            // Say.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null) await clipboard.SetTextAsync(data.Group.Name + ": " + data.InviteUrl);
            window.Say(data.InviteUrl);
        });
        var inviteActions = Ui.Row(8, share);
        var invite = Ui.Stack(8, Ui.Strong(L("invite_title")), Ui.Body(L("invite_intro"), accent: true),
            Ui.Subtitle(L("invite_code", data.InviteCode)), inviteActions);
        // Only owners may replace the invite. Write is called without a success text, and the
        // Reload that follows shows the new code.
        if (data.IsOwner)
            inviteActions.Children.Add(Ui.Plain(L("new_invite"), async (_, _) =>
            {
                if (await Dialogs.ConfirmAsync(window, L("new_invite_confirm"), L("new_invite")))
                    await Write(App.Api.NewInviteAsync(groupId));
            }));
        body.Children.Add(Ui.Card(invite, 16));

        body.Children.Add(Ui.Subtitle(L("tab_members")));
        foreach (var m in data.Active)
        {
            // Builds the tag line from the owner label and the no-account label, dropping
            // whichever does not apply.
            var extras = new[] { m.Role == "owner" ? L("owner_label") : null, m.HasAccount ? null : L("no_account") }
                .Where(x => x is not null);
            var actions = Ui.Row(6);
            // Only members without an account can be renamed, and only by the owner. A blank or
            // whitespace name skips the call, while a valid name is sent as typed, untrimmed.
            if (data.IsOwner && !m.HasAccount)
                actions.Children.Add(Ui.Plain(L("rename"), async (_, _) =>
                {
                    var name = new TextBox { Text = m.Name, MaxLength = 80 };
                    if (await new DialogWindow(L("rename"), name, L("save"), L("cancel"), width: 400)
                            .ShowAsync(window) == DialogResult.Primary && (name.Text ?? "").Trim().Length > 0)
                        await Write(App.Api.RenameGuestAsync(groupId, m.Id, name.Text!));
                }));
            // The owner may remove any active member except those with the owner role.
            if (data.IsOwner && m.Role != "owner")
                actions.Children.Add(Ui.Plain(L("remove"), async (_, _) =>
                {
                    if (await Dialogs.ConfirmAsync(window, L("remove_confirm", m.Name), L("remove")))
                        await Write(App.Api.RemoveMemberAsync(groupId, m.Id), L("deleted"));
                }));
            body.Children.Add(Ui.Line(Ui.Stack(2, Ui.Strong(m.Name + (m.IsMe ? " (" + L("you") + ")" : "")),
                Ui.Body(string.Join(" · ", extras), true)), actions));
        }

        if (data.IsOwner)
        {
            var guest = new TextBox { Watermark = L("member_name"), MaxLength = 80, MinWidth = 240 };
            body.Children.Add(Ui.Subtitle(L("add_by_name")));
            body.Children.Add(Ui.Body(L("add_by_name_hint"), true));
            body.Children.Add(Ui.Row(8, guest, Ui.Plain(L("add"), async (_, _) =>
            {
                // Whitespace-only input sends nothing, and a valid name is sent untrimmed.
                if ((guest.Text ?? "").Trim().Length > 0)
                    await Write(App.Api.AddGuestAsync(groupId, guest.Text!));
            })));
            if (data.Friends.Count > 0)
            {
                body.Children.Add(Ui.Subtitle(L("friends_title")));
                foreach (var f in data.Friends)
                    body.Children.Add(Ui.Line(Ui.Body(f.Name, accent: false),
                        Ui.Plain(L("add"), async (_, _) => await Write(App.Api.AddFriendAsync(groupId, f.UserId)))));
            }

            body.Children.Add(Ui.Plain(L("group_settings"), async (_, _) => await SettingsAsync(data)));
        }
        else
        {
            body.Children.Add(Ui.Plain(L("leave_group"), async (_, _) =>
            {
                if (!await Dialogs.ConfirmAsync(window, L("leave_confirm"), L("leave_group"))) return;
                // After leaving, the window goes home instead of reloading, since this page
                // belongs to a group the user has left.
                if (window.Said(await App.Api.RemoveMemberAsync(groupId, data.MyMemberId), L("deleted")))
                    window.OpenHome();
            }));
        }
    }

    private async Task SettingsAsync(GroupData data)
    {
        // Currency is locked once any expense or payment exists.
        var form = new GroupForm(data.Group.Name, data.Group.Kind, data.Group.Currency,
            currencyLocked: data.Expenses.Count > 0 || data.Payments.Count > 0);
        var deleting = false;
        DialogWindow? dialog = null;
        var delete = new Button
        {
            Content = L("delete_group"),
            Foreground = Ui.BalanceBrush(-1),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The delete button only raises the flag and closes the settings dialog. The confirmation
        // and the API call run after ShowAsync returns. dialog is assigned on the next line, and
        // the handler reads it only when clicked.
        delete.Click += (_, _) => { deleting = true; dialog?.Hide(); };
        dialog = form.Dialog(L("group_settings"), delete);

        var result = await dialog.ShowAsync(window);
        // Checked before the dialog result, because closing through Hide does not give a primary
        // result.
        if (deleting)
        {
            var go = await Dialogs.ConfirmAsync(window, L("delete_group_confirm"), L("delete"));
            if (go && window.Said(await App.Api.DeleteGroupAsync(groupId), L("deleted"))) window.OpenHome();
            return;
        }
        // A cancelled dialog or an empty name saves nothing.
        if (result != DialogResult.Primary || form.Name.Length == 0) return;
        if (window.Said(await App.Api.UpdateGroupAsync(groupId, form.Name, form.Kind, form.Currency)))
        {
            Reload();
            // The window's group list is refreshed as well, since name, kind or currency may show
            // outside this page.
            await window.LoadGroupsAsync();
        }
    }
}
