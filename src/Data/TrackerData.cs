namespace ZaldaDex.Expenses.Data;

/// <summary>A tracker member (a zaldadex user once they have an account).</summary>
public sealed record Member(int Id, string Name, string Role, bool Active, bool HasAccount, bool IsMe);

/// <summary>One person's portion of an expense (the amount they owe for it).</summary>
public sealed record Share(int MemberId, double Amount, double? Input);

/// <summary>An expense, with its shares and comment count.</summary>
public sealed record Expense(
    int Id,
    string Title,
    double Amount,
    int PaidBy,
    string SplitMode,
    string Category,
    string SpentOn,
    string? Note,
    IReadOnlyList<Share> Shares,
    int Comments);

/// <summary>A record that a member settled up with another.</summary>
public sealed record Payment(int Id, int From, int To, double Amount, string PaidOn, string? Note);

/// <summary>A suggested transfer derived from the balances.</summary>
public sealed record Transfer(int From, int To, double Amount);

/// <summary>A user on this app who hasn't joined a tracker yet.</summary>
public sealed record Friend(int UserId, string Name);
