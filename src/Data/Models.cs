/*
 * Immutable records describing comments, activity entries, spending statistics and a group
 * snapshot; GroupData bundles members, expenses, payments, balances and transfers with helpers for
 * active members, the viewer's balance and member lookup.
 */
namespace ZaldaDex.Expenses.Data;

public sealed record Comment(int Id, int MemberId, string Body, string CreatedAt);

public sealed record ActivityItem(
    int Id,
    int? MemberId,
    string Kind,
    int? ExpenseId,
    string? Title,
    double? Amount,
    int? OtherId,
    string CreatedAt);

public sealed record Stats(double Total,
    IReadOnlyList<(string Category, double Sum)> ByCategory,
    IReadOnlyList<(string Month, double Sum)> ByMonth,
    IReadOnlyList<(int MemberId, double Paid, double Owed)> ByMember);

public sealed record GroupData(
    GroupInfo Group,
    int MyMemberId,
    bool IsOwner,
    IReadOnlyList<Member> Members,
    IReadOnlyList<Expense> Expenses,
    IReadOnlyList<Payment> Payments,
    IReadOnlyDictionary<int, double> Balances,
    IReadOnlyList<Transfer> Transfers,
    string? InviteCode,
    string? InviteUrl,
    IReadOnlyList<Friend> Friends)
{
    public IEnumerable<Member> Active => Members.Where(m => m.Active);
    /// <summary>
    /// Falls back to 0 instead of throwing when MyMemberId has no entry in Balances.
    /// </summary>
    public double MyBalance => Balances.TryGetValue(MyMemberId, out var b) ? b : 0;
    /// <summary>
    /// Returns null when no member matches; with duplicate ids the first in list order wins.
    /// </summary>
    public Member? Member(int? id) => Members.FirstOrDefault(m => m.Id == id);
}
