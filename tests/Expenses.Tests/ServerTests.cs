/*
 * Each test drives ExpensesApi against a fresh paid account from the fixture, making a group
 * through NewGroup and expenses through Spend, then reading the results back with GroupAsync,
 * ExpenseAsync, StatsAsync or ActivityAsync. The checks cover how splits round to cents, how
 * balances and suggested transfers follow expenses and payments, what stats and the activity feed
 * report, refusals for unpaid accounts and for members who are not the owner, and when a group's
 * currency or the group itself can no longer change.
 */
using ZaldaDex.Expenses.Data;
using static ZaldaDex.Expenses.Tests.Fixture;

namespace ZaldaDex.Expenses.Tests;

/// <summary>The server stand-in's rules, through ExpensesApi over the Core stand-in's Account.</summary>
public class ServerTests
{
    /// <summary>A new group of a paid account with the guests named; the members in order, me first.</summary>
    static async Task<(ExpensesApi Api, int Id, int[] Members)> NewGroup(params string[] guests)
    {
        var api = NewAccount().Api;
        var id = (await api.CreateGroupAsync("Trip", "trip", "EUR")).Id!.Value;
        foreach (var guest in guests) Assert.True((await api.AddGuestAsync(id, guest)).Ok);
        // Guests must be added successfully, so with no guests the array holds only the owner.
        return (api, id, (await api.GroupAsync(id))!.Members.Select(m => m.Id).ToArray());
    }

    /// <summary>
    /// A null expense id makes each call save a new expense, and the category and day defaults keep
    /// most tests on one category and month.
    /// </summary>
    static Task<ExpensesApi.Result> Spend(ExpensesApi api, int id, double amount, int paidBy, string mode, Dictionary<int, string> values, string category = "food", string day = "2026-03-04")
        => api.SaveExpenseAsync(id, null, Model.ExpenseBody("Spent", amount, paidBy, mode, values, category, day, null));

    [Fact]
    public async Task SharesFollowEachSplitModeInCentsThatAddUp()
    {
        var (api, id, m) = await NewGroup("Ana", "Ben");
        async Task<double[]> Shares(double amount, string mode, params string[] values)
        {
            // The i-th value goes to member m[i], so passing fewer values than members leaves the
            // later members out of the split.
            var saved = await Spend(api, id, amount, m[0], mode, values.Select((v, i) => (m[i], v)).ToDictionary());
            Assert.True(saved.Ok, saved.Error);
            return (await api.ExpenseAsync(id, saved.Id!.Value))!.Value.Item1.Shares.Select(s => s.Amount).ToArray();
        }
        // 10 split three ways is 3.33 each, which totals 9.99, so the leftover cent goes to the
        // first member and the shares still sum to 10.
        Assert.Equal(new double[] { 3.34, 3.33, 3.33 }, await Shares(10, "equal", "1", "1", "1"));
        Assert.Equal(new double[] { 6.67, 3.33 }, await Shares(10, "shares", "2", "1"));
        // 9.99 at 50/25/25 gives 4.995 and 2.4975 twice, and the expected cents 4.99 + 2.5 + 2.5
        // still sum to 9.99.
        Assert.Equal(new double[] { 4.99, 2.5, 2.5 }, await Shares(9.99, "percent", "50", "25", "25"));
        // A comma decimal such as "2,5" is read as 2.5, and a zero share is accepted in exact
        // mode.
        Assert.Equal(new double[] { 7.5, 2.5, 0 }, await Shares(10, "exact", "7.5", "2,5", "0"));

        // Exact values of 5 + 4.99 give 9.99, not 10, and the error quotes that sum.
        Assert.Contains("9.99", (await Spend(api, id, 10, m[0], "exact", new() { [m[0]] = "5", [m[1]] = "4.99" })).Error);
        // The error quotes the 90 percent total.
        Assert.Contains("90", (await Spend(api, id, 10, m[0], "percent", new() { [m[0]] = "50", [m[1]] = "40" })).Error);
        Assert.False((await Spend(api, id, 10, m[0], "shares", new() { [m[0]] = "0", [m[1]] = "x" })).Ok);
        Assert.False((await Spend(api, id, 10, m[0], "equal", new())).Ok);
        // Only the four valid saves above were stored, so refused saves leave no expense behind.
        Assert.Equal(4, (await api.GroupAsync(id))!.Expenses.Count);
    }

    [Fact]
    public async Task BalancesAndTransfersFollowExpensesAndPayments()
    {
        var (api, id, m) = await NewGroup("Ana", "Ben");
        // Each member owes 10 of the 30 paid by m[0], so m[0] is at +20 and the others at -10.
        await Spend(api, id, 30, m[0], "equal", new() { [m[0]] = "1", [m[1]] = "1", [m[2]] = "1" });
        // m[1] pays 6 for m[2] alone, moving m[1] to -4 and m[2] to -16.
        await Spend(api, id, 6, m[1], "exact", new() { [m[2]] = "6" });
        var group = (await api.GroupAsync(id))!;
        Assert.Equal([20, -4, -16], m.Select(x => group.Balances[x]));
        // Transfers pay back the creditor, largest debt first.
        Assert.Equal([new Transfer(m[2], m[0], 16), new Transfer(m[1], m[0], 4)], group.Transfers);

        Assert.True((await api.AddPaymentAsync(id, m[2], m[0], 16, "2026-03-05")).Ok);
        // A payment from a member to themself is refused.
        Assert.False((await api.AddPaymentAsync(id, m[1], m[1], 5, "2026-03-05")).Ok);
        group = (await api.GroupAsync(id))!;
        Assert.Equal([4, -4, 0], m.Select(x => group.Balances[x]));
        Assert.Equal(new Transfer(m[1], m[0], 4), Assert.Single(group.Transfers));
        // MyBalance is the owner's own balance, because the owner is m[0].
        Assert.Equal(4, Assert.Single(await api.GroupsAsync() ?? [])!.MyBalance);
    }

    [Fact]
    public async Task StatsAndActivityFollowTheWrites()
    {
        var (api, id, m) = await NewGroup("Ana");
        var dinner = (await Spend(api, id, 30, m[0], "equal", new() { [m[0]] = "1", [m[1]] = "1" })).Id!.Value;
        // m[1] pays 10 for m[0] in another category and month.
        await Spend(api, id, 10, m[1], "exact", new() { [m[0]] = "10" }, "transport", "2026-04-01");
        await api.AddCommentAsync(id, dinner, "nice");
        await api.AddPaymentAsync(id, m[1], m[0], 5, "2026-04-02");

        var stats = (await api.StatsAsync(id))!;
        // The 5 payment is not counted in the stats, so the total is the 40 in expenses.
        Assert.Equal(40, stats.Total);
        Assert.Equal([("food", 30), ("transport", 10)], stats.ByCategory);
        Assert.Equal([("2026-03", 30), ("2026-04", 10)], stats.ByMonth);
        // Each tuple is member, paid, share: m[0] paid 30 and owes 15 + 10 = 25, and m[1] paid 10
        // and owes 15.
        Assert.Equal([(m[0], 30, 25), (m[1], 10, 15)], stats.ByMember);

        var activity = (await api.ActivityAsync(id))!;
        // Entries are newest first, ending with the owner's and Ana's joins.
        Assert.Equal(["payment_added", "comment_added", "expense_added", "expense_added", "member_joined", "member_joined"], activity.Select(a => a.Kind));
        Assert.Equal(dinner, activity[1].ExpenseId);
        Assert.Equal(m[1], activity[4].OtherId);
    }

    [Fact]
    public async Task AnUnpaidAccountsReadsAreRefusedWithTheServersMessage()
    {
        var api = NewAccount(paid: false).Api;
        // Reads return null and keep the server's refusal text in Refused, while the write below
        // still succeeds.
        Assert.Null(await api.GroupsAsync());
        Assert.Contains("subscri", api.Refused);
        Assert.True((await api.CreateGroupAsync("Trip", "trip", "EUR")).Ok);
    }

    [Fact]
    public async Task OwnerOnlyActsAndTheMembersRules()
    {
        var (owner, id, m) = await NewGroup("Ana");
        var code = (await owner.GroupAsync(id))!.InviteCode!;
        var other = NewAccount().Api;
        // Joining with the code in lower case works, so code matching ignores case.
        Assert.Equal(id, (await other.JoinAsync(code.ToLowerInvariant())).Id);
        var me = (await other.GroupAsync(id))!.MyMemberId;

        Assert.Equal("Only the group's owner can do this.", (await other.AddGuestAsync(id, "Cy")).Error);
        Assert.False((await other.NewInviteAsync(id)).Ok);
        Assert.False((await other.RemoveMemberAsync(id, m[1])).Ok);
        // Only guests can be renamed, and me is an account member who joined.
        Assert.False((await owner.RenameGuestAsync(id, me, "X")).Ok);
        Assert.True((await owner.RenameGuestAsync(id, m[1], "Anna")).Ok);
        Assert.False((await owner.RemoveMemberAsync(id, m[0])).Ok);
        Assert.False((await owner.JoinAsync("NOPE1234")).Ok);

        // A member can leave on their own, losing access to the group, and is kept in it as
        // inactive.
        Assert.True((await other.RemoveMemberAsync(id, me)).Ok);
        Assert.Null(await other.GroupAsync(id));
        var group = (await owner.GroupAsync(id))!;
        Assert.False(group.Member(me)!.Active);
        Assert.Equal("Anna", group.Member(m[1])!.Name);
    }

    [Fact]
    public async Task HistoryKeepsTheGroupAndItsCurrency()
    {
        var (api, id, m) = await NewGroup();
        // The currency can change while the group has no expenses.
        Assert.True((await api.UpdateGroupAsync(id, "Flat", "flat", "RON")).Ok);
        var spent = (await Spend(api, id, 5, m[0], "equal", new() { [m[0]] = "1" })).Id!.Value;
        // Once an expense exists, the currency can't change, but the name can.
        Assert.Contains("currency", (await api.UpdateGroupAsync(id, "Flat", "flat", "EUR")).Error);
        Assert.True((await api.UpdateGroupAsync(id, "Home", "flat", "RON")).Ok);
        // A group with expenses can't be deleted until they are removed.
        Assert.Contains("expenses", (await api.DeleteGroupAsync(id)).Error);
        await api.DeleteExpenseAsync(id, spent);
        Assert.True((await api.DeleteGroupAsync(id)).Ok);
        Assert.Empty((await api.GroupsAsync())!);
    }
}
