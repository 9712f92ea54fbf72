/*
 * Drives the real MainWindow headlessly against the server that Fixture starts in process, one
 * test per feature, as a person would: typing into boxes, clicking buttons by their localised
 * labels, and waiting with Until for asynchronous loads to show their text. The program's own
 * App.Account and App.Settings are shared by every test, so most tests begin by signing that
 * account up under a fresh address, which leaves them with no groups from earlier tests. Groups,
 * expenses and other accounts are often set up through the API first, so that only the feature
 * under test goes through the window. Dialogs are found as the newest visible window owned by the
 * main one, so confirmation dialogs opened from another dialog are reached in turn.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using ZaldaDex.Expenses.Pages;
using static ZaldaDex.Core.L10n;
using static ZaldaDex.Expenses.Tests.Fixture;

namespace ZaldaDex.Expenses.Tests;

/// <summary>One test per feature, from the real MainWindow against the server stand-in.</summary>
public class PageTests
{
    /// <summary>
    /// The name the server gave the signed-in profile; expected lines are built from it, and it
    /// throws when nobody is signed in.
    /// </summary>
    static string Me => App.Account.Profile!.Name;

    /// <summary>
    /// First throws when no button has that exact label.
    /// </summary>
    static bool Enabled(Window dialog, string label) => All<Button>(dialog).First(b => b.Content as string == label).IsEnabled;

    [AvaloniaFact]
    public void SignUpAppliesTheProfileAndReloadsTheGroups()
    {
        // Signed out, the window opens on the sign-in panel, whose e-mail box is the only TextBox.
        Wait(App.Account.SignOutAsync());
        App.Settings.Set("server", Address.Value);
        // The test expects the profile applied at sign-up to clear this locally set theme.
        App.Settings.Set("theme", "dark");
        var window = Open();
        var email = $"{Guid.NewGuid():N}@test.example";
        All<TextBox>(window).Single().Text = email;
        // Signing in, rather than up, with an address the server has never seen must fail with
        // account_sign_in_failed.
        Click(window, L("sign_in"));
        Until(() => Shows(window, L("account_sign_in_failed")));
        All<TextBox>(window).Single().Text = email;
        Click(window, L("create_account"));
        // Both conditions are awaited, since the profile is stored before the page shows the
        // signed-in line.
        Until(() => App.Account.Profile is not null && Shows(window, L("account_signed_in", Me)));
        Assert.Single(All<AccountPage>(window));
        Assert.Null(App.Settings.Get("theme"));
        Click(window, L("home"));
        Assert.Single(All<GroupsPage>(window));
    }

    [AvaloniaFact]
    public void SignOutAfterTheConfirmation()
    {
        SignedIn();
        var window = Open();
        Click(window, L("dq_account"));
        Click(window, L("account_sign_out"));
        // Cancel must leave the account signed in; the second confirmation's button has the same
        // label as the page's, but is clicked on the dialog.
        Click(Dialog(window), L("cancel"));
        Assert.NotNull(App.Account.Profile);
        Click(window, L("account_sign_out"));
        Click(Dialog(window), L("account_sign_out"));
        Until(() => App.Account.Profile is null);
        Click(window, L("home"));
        Assert.Single(All<SignedOutPage>(window));
    }

    [AvaloniaFact]
    public void GroupListShowsTheCardsAndSearchesPastThree()
    {
        SignedIn();
        var window = Open();
        // With no groups the search box exists but is hidden.
        Until(() => Shows(window, L("groups_empty")));
        Assert.False(All<TextBox>(window).Single().IsVisible);
        // Four groups, past three, make the search box visible; OpenHome reloads the list that was
        // loaded empty.
        foreach (var name in new[] { "Rome", "Paris", "Oslo", "Bergen" }) Wait(App.Api.CreateGroupAsync(name, "trip", "EUR"));
        window.OpenHome();
        Until(() => Shows(window, "Bergen"));
        Assert.True(Shows(window, L("my_balance_settled")));
        // "os" matches only Oslo, so Rome leaving the list shows the filter is applied.
        All<TextBox>(window).Single(b => b.IsVisible).Text = "os";
        Until(() => !Shows(window, "Rome"));
        Assert.True(Shows(window, "Oslo"));
    }

    [AvaloniaFact]
    public void LoadFailureAndRefusalOfferRetryAndTheRefusalSubscribe()
    {
        var email = SignedIn(paid: false);
        // Nothing listens on port 1, so every request returns code 0: a load failure that must not
        // offer the subscription.
        App.Settings.Set("server", "http://127.0.0.1:1");
        var window = Open();
        Until(() => Shows(window, L("load_failed")));
        Assert.DoesNotContain(All<Button>(window), b => b.Content as string == L("subscribe_open"));
        App.Settings.Set("server", Address.Value);
        Click(window, L("retry"));
        // The reachable server refuses the unpaid account, which must show the subscription text
        // and button; once paid, a retry loads the empty list.
        Until(() => Shows(window, "subscription"));
        Assert.Contains(All<Button>(window), b => b.Content as string == L("subscribe_open"));
        Store.MarkPaid(email);
        Click(window, L("retry"));
        Until(() => Shows(window, L("groups_empty")));
    }

    [AvaloniaFact]
    public void NewGroupFromTheFormOpensIt()
    {
        SignedIn();
        var window = Open();
        Click(window, L("new_group"));
        var form = Dialog(window);
        All<TextBox>(form).First().Text = "Lisbon";
        // The test expects the kind box's second item to be saved as "flat".
        All<ComboBox>(form).Single().SelectedIndex = 1;
        Click(form, L("save"));
        Until(() => All<GroupPage>(window).Any() && Shows(window, "Lisbon"));
        Assert.Equal("flat", Assert.Single(Wait(App.Api.GroupsAsync())!).Kind);
    }

    [AvaloniaFact]
    public void JoinByAnEightCharacterCodeOpensTheGroup()
    {
        var other = NewAccount().Api;
        var id = Wait(other.CreateGroupAsync("Porto", "trip", "EUR")).Id!.Value;
        var code = Wait(other.GroupAsync(id))!.InviteCode!;
        SignedIn();
        var window = Open();
        Click(window, L("join_group"));
        // A seven-character prefix must not open the group, so the join dialog is opened again;
        // the full code in lower case must be accepted.
        All<TextBox>(Dialog(window)).Single().Text = code[..7];
        Click(Dialog(window), L("join"));
        Click(window, L("join_group"));
        All<TextBox>(Dialog(window)).Single().Text = code.ToLowerInvariant();
        Click(Dialog(window), L("join"));
        Until(() => All<GroupPage>(window).Any() && Shows(window, "Porto"));
        // Two members means the owner and the program's account that just joined.
        Assert.Equal(2, Wait(other.GroupAsync(id))!.Members.Count);
        Assert.False(Shows(window, "No group"));
    }

    [AvaloniaFact]
    public void DemoSandboxOpensWithItsExpenses()
    {
        SignedIn();
        var window = Open();
        Click(window, L("demo_create"));
        Until(() => Shows(window, "Sandbox trip") && Shows(window, "Hotel"));
    }

    [AvaloniaFact]
    public void ExpensesTabShowsMyShareSearchesAndOpensTheDetail()
    {
        // m[0] is me and m[1] is Ana; Dinner 30 paid by Ana split between us makes my share 15,
        // and Taxi 10 paid by me for Ana alone makes my share 0.
        var (id, m) = NewGroup("Ana");
        Spend(id, "Dinner", 30, m[1], m[0], m[1]);
        Spend(id, "Taxi", 10, m[0], m[1]);
        var window = OpenGroup(id);
        Until(() => Shows(window, "Dinner"));
        Assert.True(Shows(window, Ui.Money(15, "EUR")));
        var search = All<TextBox>(window).Single();
        // The category name in upper case matches both expenses, since Spend files them all under
        // food.
        search.Text = L("cat_food").ToUpperInvariant();
        Dispatcher.UIThread.RunJobs();
        Assert.True(Shows(window, "Dinner") && Shows(window, "Taxi"));
        search.Text = "";
        Dispatcher.UIThread.RunJobs();
        search.Focus();
        // Typed key by key into the focused box, as text input rather than a set Text, to check
        // that typing reaches the search.
        foreach (var key in "tax") window.KeyTextInput(key.ToString());
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("tax", search.Text);
        Assert.False(Shows(window, "Dinner"));
        // Pressing the row opens the detail dialog, titled with the expense's title.
        Press(window, "Taxi");
        Assert.Equal("Taxi", Dialog(window).Title);
        Click(Dialog(window), L("close"));
    }

    [AvaloniaFact]
    public void NewExpenseWithAPercentSplitIsCheckedAndSaved()
    {
        var (id, m) = NewGroup("Ana");
        var window = OpenGroup(id);
        Click(window, L("add_expense"));
        var form = Dialog(window);
        // The boxes are in form order: title, amount, then one split value per member.
        var boxes = All<TextBox>(form).ToList();
        boxes[0].Text = "Museum";
        boxes[1].Text = "20";
        // The third combo box is expected to be the split mode, and its third item percent.
        All<ComboBox>(form).ElementAt(2).SelectedIndex = 2;
        boxes[2].Text = "60";
        boxes[3].Text = "30";
        Dispatcher.UIThread.RunJobs();
        Assert.False(Enabled(form, L("save")));
        // 60 + 30 = 90 percent keeps save disabled and shows the sum with one decimal in the
        // current culture; 40 makes 100.
        Assert.True(Shows(form, L("split_sum_percent", 90.ToString("0.0", Culture))));
        boxes[3].Text = "40";
        Dispatcher.UIThread.RunJobs();
        Assert.True(Enabled(form, L("save")));
        Click(form, L("save"));
        Until(() => Shows(window, "Museum"));
        // My share is 60 percent of 20, which is 12.
        Assert.True(Shows(window, Ui.Money(12, "EUR")));
    }

    [AvaloniaFact]
    public void ExpenseDetailCommentsEditsAndDeletes()
    {
        var (id, m) = NewGroup();
        Spend(id, "Lunch", 12, m[0], m[0]);
        var window = OpenGroup(id);
        Press(window, "Lunch");
        All<TextBox>(Dialog(window)).Single().Text = "tasty";
        Click(Dialog(window), L("send"));
        Until(() => Shows(Dialog(window), "tasty"));
        // The first click is the comment's delete, the second the confirmation dialog opened over
        // the detail.
        Click(Dialog(window), L("delete"));
        Click(Dialog(window), L("delete"));
        Until(() => Shows(Dialog(window), L("no_comments")));
        Click(Dialog(window), L("edit"));
        All<TextBox>(Dialog(window)).First().Text = "Brunch";
        Click(Dialog(window), L("save"));
        Until(() => Shows(window, "Brunch"));
        Press(window, "Brunch");
        // Deleting the expense itself also asks for confirmation before the list empties.
        Click(Dialog(window), L("delete"));
        Click(Dialog(window), L("delete"));
        Until(() => Shows(window, L("no_expenses")));
    }

    [AvaloniaFact]
    public void BalancesTabSettlesUpAndRecordsPayments()
    {
        var (id, m) = NewGroup("Ana");
        // Hotel 40 paid by me for both of us means Ana owes me 20, the suggested transfer that
        // record_payment records.
        Spend(id, "Hotel", 40, m[0], m[0], m[1]);
        var window = OpenGroup(id, "balances");
        Until(() => Shows(window, L("transfer_line", "Ana", Me)));
        Click(window, L("record_payment"));
        Until(() => Shows(window, L("all_settled")));
        Click(window, L("delete"));
        Click(Dialog(window), L("delete"));
        Until(() => Shows(window, L("no_payments")));
        Click(window, L("new_payment"));
        // Index 1 in both boxes must be refused with save_failed; index 1 then 0 must record Ana
        // paying me 20, which settles the group.
        All<ComboBox>(Dialog(window)).First().SelectedIndex = 1;
        All<ComboBox>(Dialog(window)).Last().SelectedIndex = 1;
        All<TextBox>(Dialog(window)).First().Text = "20";
        Click(Dialog(window), L("save"));
        Until(() => Shows(window, L("save_failed")));
        Click(window, L("new_payment"));
        All<ComboBox>(Dialog(window)).First().SelectedIndex = 1;
        All<ComboBox>(Dialog(window)).Last().SelectedIndex = 0;
        All<TextBox>(Dialog(window)).First().Text = "20";
        Click(Dialog(window), L("save"));
        Until(() => Shows(window, L("all_settled")));
        Assert.True(Shows(window, $"Ana → {Me} · {Ui.Money(20, "EUR")}"));
    }

    [AvaloniaFact]
    public void ActivityTabListsEntriesAndOpensTheExpense()
    {
        var (id, m) = NewGroup();
        Spend(id, "Tickets", 8, m[0], m[0]);
        var window = OpenGroup(id, "activity");
        // The activity line names me and the expense with its amount; pressing it opens that
        // expense's detail.
        var line = L("act_expense_added", Me, "Tickets · " + Ui.Money(8, "EUR"));
        Until(() => Shows(window, line));
        Press(window, line);
        Assert.Equal("Tickets", Dialog(window).Title);
        Click(Dialog(window), L("close"));
    }

    [AvaloniaFact]
    public void StatsTabShowsTotalCategoryMonthAndPerson()
    {
        var (id, m) = NewGroup("Ana");
        Spend(id, "Dinner", 30, m[0], m[0], m[1]);
        var window = OpenGroup(id, "stats");
        Until(() => Shows(window, L("stats_by_person")));
        Assert.True(Shows(window, L("cat_food")) && Shows(window, new DateTime(2026, 3, 1).ToString("MMMM yyyy", Culture)));
        Assert.True(Shows(window, L("stats_paid_share", Ui.Money(30, "EUR"), Ui.Money(15, "EUR"))));
        Assert.True(Shows(window, L("stats_paid_share", Ui.Money(0, "EUR"), Ui.Money(15, "EUR"))));
    }

    [AvaloniaFact]
    public void OwnerInvitesAndManagesMembers()
    {
        var friend = NewAccount();
        var shared = Wait(friend.Api.CreateGroupAsync("Shared", "trip", "EUR")).Id!.Value;
        var (id, _) = NewGroup();
        // The program's account joins the friend's group, so the friend becomes someone it shares
        // a group with.
        Wait(App.Api.JoinAsync(Wait(friend.Api.GroupAsync(shared))!.InviteCode!));
        var window = OpenGroup(id, "members");
        // The code is read after the page opens; confirming new_invite must replace it, so the old
        // code vanishes.
        var code = Wait(App.Api.GroupAsync(id))!.InviteCode!;
        Until(() => Shows(window, L("invite_code", code)));
        Click(window, L("new_invite"));
        Click(Dialog(window), L("new_invite"));
        Until(() => !Shows(window, L("invite_code", code)));
        // The first add button is clicked once to show the name box and again to add the guest Cy,
        // who is shown as having no account.
        Click(window, L("add"), 0);
        All<TextBox>(window).Single().Text = "Cy";
        Click(window, L("add"), 0);
        Until(() => Shows(window, L("no_account")));
        Click(window, L("rename"));
        All<TextBox>(Dialog(window)).Single().Text = "Cyd";
        Click(Dialog(window), L("save"));
        Until(() => Shows(window, "Cyd"));
        Click(window, L("remove"));
        Click(Dialog(window), L("remove"));
        Until(() => !Shows(window, "Cyd"));
        // The last add button is expected to add the friend, bringing the group to three members.
        Click(window, L("add"));
        Until(() => Wait(App.Api.GroupAsync(id))!.Members.Count == 3);
        // My own entry is mapped to "" because my name differs from one run to the next.
        Assert.Equal(["", "Cyd", friend.Account.Profile!.Name], Wait(App.Api.GroupAsync(id))!.Members.Select(x => x.IsMe ? "" : x.Name));
    }

    [AvaloniaFact]
    public void LeavingAGroupGoesHome()
    {
        // Another account owns the group, so the program's account joins and can leave.
        var other = NewAccount().Api;
        var id = Wait(other.CreateGroupAsync("Trip", "trip", "EUR")).Id!.Value;
        SignedIn();
        Wait(App.Api.JoinAsync(Wait(other.GroupAsync(id))!.InviteCode!));
        var window = OpenGroup(id, "members");
        Click(window, L("leave_group"));
        Click(Dialog(window), L("leave_group"));
        Until(() => All<GroupsPage>(window).Any());
        Assert.Empty(Wait(App.Api.GroupsAsync())!);
    }

    [AvaloniaFact]
    public void OwnerRenamesLocksTheCurrencyAndDeletes()
    {
        var (id, m) = NewGroup();
        var window = OpenGroup(id, "members");
        Click(window, L("group_settings"));
        // The currency box is enabled while the group has no expenses.
        Assert.True(All<AutoCompleteBox>(Dialog(window)).Single().IsEnabled);
        All<TextBox>(Dialog(window)).First().Text = "Rome";
        Click(Dialog(window), L("save"));
        Until(() => Shows(window, "Rome"));
        Spend(id, "Pizza", 9, m[0], m[0]);
        Click(window, L("home"));
        Until(() => Shows(window, "Rome"));
        // The group is opened again so that the settings reflect the expense spent through the
        // API.
        window.OpenGroup(id);
        Click(window, L("tab_members"));
        Click(window, L("group_settings"));
        Assert.False(All<AutoCompleteBox>(Dialog(window)).Single().IsEnabled);
        Click(Dialog(window), L("delete_group"));
        Click(Dialog(window), L("delete"));
        // With an expense left, the test expects the deletion to be refused with a message
        // mentioning expenses; once the expense is deleted, the group can be deleted and the
        // window goes home.
        Until(() => Shows(window, "expenses"));
        Wait(App.Api.DeleteExpenseAsync(id, Wait(App.Api.GroupAsync(id))!.Expenses[0].Id));
        Click(window, L("group_settings"));
        Click(Dialog(window), L("delete_group"));
        Click(Dialog(window), L("delete"));
        Until(() => All<GroupsPage>(window).Any());
        Assert.Empty(Wait(App.Api.GroupsAsync())!);
    }
}
