/*
 * Shows one expense with its shares and comments, builds the create/edit expense form, and builds
 * the form that records a payment between two members. DetailAsync loads the expense from App.Api
 * and shows it in a DialogWindow; choosing edit hands over to FormAsync, and a comment action
 * reopens DetailAsync itself so fresh data is shown. FormAsync keeps its controls in one body that
 * is reused across repeated dialogs until a save succeeds or the user cancels. PaymentAsync
 * collects the two members, an amount and a note, then saves once. The shared Field helper puts a
 * label above each input.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using ZaldaDex.Core;
using ZaldaDex.Expenses.Data;

namespace ZaldaDex.Expenses.Pages;

/// <summary>Detail + create/edit form for one expense, and the "register a payment" form.</summary>
public static class ExpenseDialogs
{
    /// <summary>Returns true when the caller should reload (edited or deleted).</summary>
    public static async Task<bool> DetailAsync(MainWindow window, GroupData d, int expenseId)
    {
        var got = await App.Api.ExpenseAsync(d.Group.Id, expenseId);
        // A failed load shows an error and returns false, so the caller does not reload.
        if (got is null) { window.Say(L10n.L("load_failed"), error: true); return false; }
        var (e, comments) = got.Value;
        var cur = d.Group.Currency;
        var changed = false;
        var action = "";
        // Falls back to a generic label for ids that d.Member does not resolve, such as members
        // who have left the group.
        string Name(int? id) => d.Member(id)?.Name ?? L10n.L("former_member");

        // Declared before the body is built so the comment buttons' handlers can capture it and
        // hide whichever dialog is showing.
        DialogWindow? dialog = null;
        var body = Ui.Stack(10, Ui.Title(Ui.Money(e.Amount, cur)),
            Ui.Body($"{Model.CategoryIcon(e.Category)} {L10n.L("cat_" + e.Category)} · {Ui.Day(e.SpentOn)} · {L10n.L("split_" + e.SplitMode)}", accent: true),
            Ui.Strong(L10n.L("paid_line", Name(e.PaidBy), Ui.Money(e.Amount, cur))));
        foreach (var s in e.Shares)
            body.Children.Add(Ui.Line(Ui.Body(Name(s.MemberId) + (s.MemberId == d.MyMemberId ? " (" + L10n.L("you") + ")" : "")),
                                      Ui.Body(Ui.Money(s.Amount, cur))));
        if (e.Note is not null) body.Children.Add(Ui.Card(Ui.Body(e.Note), 10));

        body.Children.Add(Ui.Subtitle(L10n.L("comments")));
        if (comments.Count == 0) body.Children.Add(Ui.Body(L10n.L("no_comments"), accent: true));
        foreach (var c in comments)
        {
            var line = Ui.Stack(2, Ui.Strong(Name(c.MemberId)), Ui.Body(c.Body), Ui.Body(Ui.Moment(c.CreatedAt), accent: true));
            // Only the comment's author or the group owner gets a delete button.
            if (c.MemberId == d.MyMemberId || d.IsOwner)
            {
                // The id is copied into a local so each handler keeps its own comment's id.
                var id = c.Id;
                body.Children.Add(Ui.Line(line,
                    Ui.Plain(L10n.L("delete"), (_, _) => { action = $"comment:{id}"; dialog?.Hide(); })));
            }
            else body.Children.Add(line);
        }
        var comment = new TextBox { Watermark = L10n.L("comment_hint"), AcceptsReturn = true,
                                    TextWrapping = TextWrapping.Wrap, MaxLength = 1000, MinWidth = 320 };
        body.Children.Add(Ui.Row(8,
            comment, Ui.Plain(L10n.L("send"), (_, _) => { action = "send"; dialog?.Hide(); })));

        dialog = new DialogWindow(e.Title, body, L10n.L("edit"), L10n.L("close"), L10n.L("delete"), width: 560, height: 640);
        var result = await dialog.ShowAsync(window);
        // Editing returns FormAsync's result, so the caller reloads only if the form was saved.
        if (result == DialogResult.Primary) return await FormAsync(window, d, e);
        // A Secondary result goes through a delete confirmation; declining it returns false.
        if (result == DialogResult.Secondary)
        {
            if (!await Dialogs.ConfirmAsync(window, L10n.L("delete_expense_confirm"), L10n.L("delete"))) return false;
            var r = await App.Api.DeleteExpenseAsync(d.Group.Id, e.Id);
            return window.Said(r, L10n.L("deleted"));
        }
        // Text that is empty or only whitespace after Trim is not sent, and the dialog just
        // closes.
        if (action == "send" && comment.Text?.Trim().Length > 0)
        {
            var r = await App.Api.AddCommentAsync(d.Group.Id, e.Id, comment.Text);
            changed = window.Said(r, null);
            // The recursive call is written first so it always runs; with changed on the left, the
            // || would short-circuit and skip reopening the detail whenever the post succeeded.
            changed = await DetailAsync(window, d, expenseId) || changed;
        }
        else if (action.StartsWith("comment:") && int.TryParse(action[8..], out var cid))
        {
            if (await Dialogs.ConfirmAsync(window, L10n.L("delete_comment_confirm"), L10n.L("delete")))
            {
                var r = await App.Api.DeleteCommentAsync(d.Group.Id, cid);
                changed = window.Said(r, L10n.L("deleted"));
            }
            // The detail reopens even when the deletion is declined, so the user returns to the
            // same expense.
            changed = await DetailAsync(window, d, expenseId) || changed;
        }
        return changed;
    }

    /// <summary>Create (editing == null) or edit an expense. Returns true when saved.</summary>
    public static async Task<bool> FormAsync(MainWindow window, GroupData d, Expense? editing = null)
    {
        var cur = d.Group.Currency;
        var members = d.Active.ToList();
        var title = new TextBox { MaxLength = 120, Text = editing?.Title ?? "" };
        // Invariant "0.00" keeps the decimal point a dot whatever the UI culture, for example 12.5
        // becomes "12.50".
        var amount = new TextBox { Text = editing is null ? "" : editing.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) };
        var paidBy = new ComboBox { MinWidth = 200 };
        foreach (var m in members) paidBy.Items.Add(new ComboBoxItem { Content = m.Name, Tag = m.Id });
        // FindIndex returns -1 when the payer is not an active member, and Math.Max turns that
        // into the first member. New expenses default to the current user.
        paidBy.SelectedIndex = Math.Max(0, members.FindIndex(m => m.Id == (editing?.PaidBy ?? d.MyMemberId)));
        // Parses the stored day with the invariant culture and uses today if parsing fails.
        var date = new CalendarDatePicker { SelectedDate = DateTime.TryParse(editing?.SpentOn ?? Ui.Today, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var p) ? p : DateTime.Today };
        var cat = new ComboBox { MinWidth = 220 };
        foreach (var (id, icon) in Model.Categories)
            cat.Items.Add(new ComboBoxItem { Content = icon + " " + L10n.L("cat_" + id), Tag = id });
        // New expenses default to the "food" category and, below, to the "equal" split; an unknown
        // code falls back to index 0.
        cat.SelectedIndex = Math.Max(0, Array.FindIndex(Model.Categories, c => c.Code == (editing?.Category ?? "food")));
        var mode = new ComboBox { MinWidth = 200 };
        foreach (var split in Model.SplitModes) mode.Items.Add(new ComboBoxItem { Content = L10n.L("split_" + split), Tag = split });
        mode.SelectedIndex = Math.Max(0, Array.IndexOf(Model.SplitModes, editing?.SplitMode ?? "equal"));
        var note = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                                 MaxLength = 500, MinHeight = 60, Text = editing?.Note ?? "" };
        var problem = new TextBlock { Foreground = Ui.BalanceBrush(-1), TextWrapping = TextWrapping.Wrap };

        // One row per active member: who takes part, and their share/percentage/weight when needed.
        var rows = new List<(Member M, CheckBox Check, TextBox Value)>();
        var forWhom = Ui.Stack(6, Ui.Strong(L10n.L("for_whom")));
        foreach (var m in members)
        {
            var existing = editing?.Shares.FirstOrDefault(s => s.MemberId == m.Id);
            // For a new expense every member starts checked; when editing, only members who hold a
            // share do.
            var check = new CheckBox { Content = m.Name, IsChecked = editing is null || existing is not null, MinWidth = 200 };
            // Existing shares show their stored Input if present, otherwise the share amount; in
            // equal mode, and for members without a share, the box shows "1".
            var value = new TextBox { Width = 110,
                Text = existing is not null
                    ? (editing!.SplitMode == "equal" ? "1" : existing.Input?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      ?? existing.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                    : "1" };
            rows.Add((m, check, value));
            forWhom.Children.Add(Ui.Row(8, check, value));
        }

        DialogWindow? dialog = null;
        string Mode() => (mode.SelectedItem as ComboBoxItem)?.Tag as string ?? "equal";

        // Whether the number column matters at all (it's ignored when everyone shares equally).
        void Refresh()
        {
            foreach (var (_, check, value) in rows)
                value.IsVisible = Mode() != "equal" && check.IsChecked == true;
            var parsed = Model.ParseAmount(amount.Text ?? "");
            // No split check runs until the amount parses; only checked rows are passed to
            // CheckSplit, keyed by member id.
            var warn = parsed is null ? null
                : Model.CheckSplit(Mode(), parsed.Value,
                    rows.Where(r => r.Check.IsChecked == true).ToDictionary(r => r.M.Id, r => r.Value.Text ?? ""));
            problem.Text = warn switch
            {
                SplitProblem.AmountSum a => L10n.L("split_sum_amount", Ui.Money(a.Sum, cur), Ui.Money(parsed!.Value, cur)),
                SplitProblem.PercentSum ps => L10n.L("split_sum_percent",
                    ps.Sum.ToString("0.0", L10n.Culture)),
                _ => "",
            };
            // Refresh can run while dialog is still null; saving is enabled only with a non-blank
            // title, a parsed amount and no split warning.
            if (dialog != null)
                dialog.IsPrimaryEnabled = (title.Text ?? "").Trim().Length > 0
                                          && parsed is not null && warn is null;
        }
        mode.SelectionChanged += (_, _) =>
        {
            foreach (var (_, _, value) in rows)
                value.Text = Mode() is "equal" or "shares" ? "1" : "";
            Refresh();
        };
        title.TextChanged += (_, _) => Refresh();
        amount.TextChanged += (_, _) => Refresh();
        foreach (var (_, check, value) in rows)
        {
            check.IsCheckedChanged += (_, _) => Refresh();
            value.TextChanged += (_, _) => Refresh();
        }
        var body = Ui.Stack(10,
            Field(L10n.L("expense_title"), title),
            Field(L10n.L("amount") + " (" + cur + ")", amount),
            Ui.Row(12, Field(L10n.L("paid_by"), paidBy), Field(L10n.L("spent_on"), date)),
            Field(L10n.L("category"), cat), Field(L10n.L("split"), mode), forWhom, problem,
            Field(L10n.L("note"), note));

        // Each pass builds a new DialogWindow around the same body, so the user's input survives a
        // failed save; only cancel, an unparsable amount or a successful save leave the loop.
        while (true)
        {
            dialog = new DialogWindow(editing is null ? L10n.L("add_expense") : L10n.L("edit_expense"),
                                      body, L10n.L("save"), L10n.L("cancel"), width: 560, height: 700);
            Refresh();
            var result = await dialog.ShowAsync(window);
            // Release is called before the next DialogWindow takes the same body.
            dialog.Release();
            if (result != DialogResult.Primary) return false;
            var total = Model.ParseAmount(amount.Text ?? "");
            if (total is null) return false;
            var shares = rows.Where(r => r.Check.IsChecked == true)
                             .ToDictionary(r => r.M.Id, r => r.Value.Text ?? "");
            var request = Model.ExpenseBody(title.Text ?? "", total.Value,
                (int)((ComboBoxItem)paidBy.SelectedItem!).Tag!,
                Mode(), shares,
                (string)((ComboBoxItem)cat.SelectedItem!).Tag!,
                (date.SelectedDate ?? DateTime.Now).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                note.Text ?? "");
            // A null id (no editing expense) makes this a create; otherwise the existing expense
            // is updated.
            var r = await App.Api.SaveExpenseAsync(d.Group.Id, editing?.Id, request);
            if (window.Said(r, null)) return true;
        }
    }

    private static Control Field(string label, Control field)
        => Ui.Stack(2, Ui.Body(label, accent: true), field);

    /// <summary>Record that one member paid another.</summary>
    public static async Task<bool> PaymentAsync(MainWindow window, GroupData d)
    {
        var members = d.Active.ToList();
        // Builds a member picker preselecting the given id, or the first member when that id is
        // not in the list.
        ComboBox Picker(int selected)
        {
            var b = new ComboBox { MinWidth = 200 };
            foreach (var m in members) b.Items.Add(new ComboBoxItem { Content = m.Name, Tag = m.Id });
            b.SelectedIndex = Math.Max(0, members.FindIndex(m => m.Id == selected));
            return b;
        }
        var from = Picker(d.MyMemberId);
        // The recipient defaults to the first active member other than the current user, or to the
        // current user when no one else is active.
        var to = Picker(members.FirstOrDefault(m => m.Id != d.MyMemberId)?.Id ?? d.MyMemberId);
        var amount = new TextBox();
        var note = new TextBox { MaxLength = 255 };
        var body = Ui.Stack(10,
            Ui.Row(12, Field(L10n.L("payment_from"), from), Field(L10n.L("payment_to"), to)),
            Field(L10n.L("amount"), amount), Field(L10n.L("note"), note));
        var dialog = new DialogWindow(L10n.L("new_payment"), body, L10n.L("save"), L10n.L("cancel"), width: 520);
        if (await dialog.ShowAsync(window) != DialogResult.Primary) return false;
        var total = Model.ParseAmount(amount.Text ?? "");
        var f = (int)((ComboBoxItem)from.SelectedItem!).Tag!;
        var t = (int)((ComboBoxItem)to.SelectedItem!).Tag!;
        // Checked only after the dialog closes: an unparsable amount or identical from and to
        // members shows an error and returns false without reopening the form.
        if (total is null || f == t) { window.Say(L10n.L("save_failed"), error: true); return false; }
        // Payments are always dated today.
        var r = await App.Api.AddPaymentAsync(d.Group.Id, f, t, total.Value, Ui.Today, note.Text);
        return window.Said(r, L10n.L("payment_recorded"));
    }
}
