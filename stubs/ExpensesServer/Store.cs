// Stand-in for the expenses server's data and rules, which are not here: everything in memory, the
// rules computed for real (shares in cents, balances, settle-up, stats, activity, invites, friends,
// owner-only acts). Sign-in and billing are plain stand-ins: an e-mail is enough to sign in, and
// every account starts unpaid; only a test's own call to MarkPaid changes that.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ExpensesServer;

/// <summary>A refusal: the status code and the message the program shows.</summary>
public sealed class Refused(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

public sealed class User
{
    public int Id;
    public string Email = "", Name = "", Token = "";
    public bool Paid;
}

public sealed class Member
{
    public int Id;
    public int? UserId;
    public string Name = "";
    public bool Owner, Active = true;
}

public sealed class Expense
{
    public int Id, PaidBy;
    public long Cents;
    public string Title = "", Mode = "", Category = "", SpentOn = "";
    public string? Note;
    public List<(int MemberId, long Cents, double? Input)> Shares = [];
    public List<Comment> Comments = [];
}

public sealed record Comment(int Id, int MemberId, string Body, string CreatedAt);
public sealed record Payment(int Id, int From, int To, long Cents, string PaidOn, string? Note);
public sealed record Activity(int Id, int? MemberId, string Kind, int? ExpenseId, string? Title, long? Cents, int? OtherId, string CreatedAt);

public sealed class Group
{
    public int Id;
    public string Name = "", Kind = "", Currency = "", Invite = "";
    public List<Member> Members = [];
    public List<Expense> Expenses = [];
    public List<Payment> Payments = [];
    public List<Activity> Activity = [];
}

public sealed class Store
{
    static readonly string[] Kinds = ["trip", "flat", "couple", "event", "other"];
    static readonly string[] Modes = ["equal", "shares", "percent", "exact"];
    readonly List<User> users = [];
    readonly List<Group> groups = [];
    int next;

    int Next() => ++next;
    static string Now => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : "";
    static double? Num(JsonNode? node) => node is JsonValue v && double.TryParse(v.TryGetValue(out string? s) ? s : v.ToJsonString(),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    static long Cents(double amount) => (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);
    static double Money(long cents) => cents / 100.0;

    /// <summary>Billing stand-in: only a test calls this; no endpoint, setting or file does.</summary>
    public void MarkPaid(string email) => users.First(u => u.Email == email.Trim().ToLowerInvariant()).Paid = true;

    public User? ByToken(string? token) => token is null ? null : users.FirstOrDefault(u => u.Token == token);

    /// <summary>Sign-in stand-in: an unknown e-mail is refused unless it signs up.</summary>
    public object SignIn(JsonObject body)
    {
        var email = Str(body["email"]).ToLowerInvariant();
        if (!email.Contains('@')) throw new Refused(400, "Type an e-mail address.");
        var user = users.FirstOrDefault(u => u.Email == email);
        if (user is null)
        {
            if (body["signUp"]?.GetValue<bool>() != true) throw new Refused(401, "No account has this e-mail: create one.");
            var name = email[..email.IndexOf('@')];
            users.Add(user = new User { Id = Next(), Email = email, Name = char.ToUpperInvariant(name[0]) + name[1..] });
        }
        user.Token = Guid.NewGuid().ToString("N");
        return new { token = user.Token, profile = new { user.Name, user.Email, theme = "automatic", language = "en" } };
    }

    (Group, Member) Mine(User user, int id)
    {
        var group = groups.FirstOrDefault(g => g.Id == id) ?? throw new Refused(404, "No such group.");
        var me = group.Members.FirstOrDefault(m => m.Active && m.UserId == user.Id) ?? throw new Refused(404, "No such group.");
        return (group, me);
    }

    (Group, Member) Owned(User user, int id)
    {
        var (group, me) = Mine(user, id);
        return me.Owner ? (group, me) : throw new Refused(403, "Only the group's owner can do this.");
    }

    static Member Active(Group group, int? id)
        => group.Members.FirstOrDefault(m => m.Active && m.Id == id) ?? throw new Refused(400, "That person is not in this group.");

    static Expense ExpenseOf(Group group, int? expenseId)
        => group.Expenses.FirstOrDefault(e => e.Id == expenseId) ?? throw new Refused(404, "No such expense.");

    static void Log(Group group, Member who, string kind, int? expenseId = null, string? title = null, long? cents = null, int? otherId = null)
        => group.Activity.Add(new Activity(group.Activity.Count + 1, who.Id, kind, expenseId, title, cents, otherId, Now));

    /// <summary>paid − owed, plus payments made, less payments received; in cents, every member.</summary>
    static Dictionary<int, long> Balances(Group group)
    {
        var balances = group.Members.ToDictionary(m => m.Id, _ => 0L);
        foreach (var e in group.Expenses)
        {
            balances[e.PaidBy] += e.Cents;
            foreach (var share in e.Shares) balances[share.MemberId] -= share.Cents;
        }
        foreach (var p in group.Payments)
        {
            balances[p.From] += p.Cents;
            balances[p.To] -= p.Cents;
        }
        return balances;
    }

    /// <summary>Who pays whom to settle up: the largest debts meet the largest credits first.</summary>
    static List<(int From, int To, long Cents)> Transfers(Dictionary<int, long> balances)
    {
        var owe = balances.Where(b => b.Value < 0).OrderBy(b => b.Value).Select(b => new[] { b.Key, -b.Value }).ToList();
        var get = balances.Where(b => b.Value > 0).OrderByDescending(b => b.Value).Select(b => new[] { b.Key, b.Value }).ToList();
        var transfers = new List<(int, int, long)>();
        for (int i = 0, j = 0; i < owe.Count && j < get.Count;)
        {
            var cents = Math.Min(owe[i][1], get[j][1]);
            transfers.Add(((int)owe[i][0], (int)get[j][0], cents));
            if ((owe[i][1] -= cents) == 0) i++;
            if ((get[j][1] -= cents) == 0) j++;
        }
        return transfers;
    }

    /// <summary>Account holders from my other groups who are not in this one.</summary>
    List<User> Friends(User user, Group group)
        => groups.Where(g => g != group && g.Members.Any(m => m.Active && m.UserId == user.Id))
            .SelectMany(g => g.Members.Where(m => m.Active && m.UserId is not null && m.UserId != user.Id).Select(m => m.UserId))
            .Where(id => !group.Members.Any(m => m.Active && m.UserId == id)).Distinct()
            .Select(id => users.First(u => u.Id == id)).ToList();

    static object ExpenseJson(Expense e) => new
    {
        e.Id, e.Title, amount = Money(e.Cents), e.PaidBy, splitMode = e.Mode, e.Category, e.SpentOn, e.Note,
        shares = e.Shares.Select(s => new { s.MemberId, amount = Money(s.Cents), input = s.Input }), comments = e.Comments.Count,
    };

    public object Groups(User user) => new
    {
        format = 1,
        groups = groups.Where(g => g.Members.Any(m => m.Active && m.UserId == user.Id)).Select(g => new
        {
            g.Id, g.Name, g.Kind, g.Currency, members = g.Members.Count(m => m.Active), expenses = g.Expenses.Count,
            total = Money(g.Expenses.Sum(e => e.Cents)),
            myBalance = Money(Balances(g)[g.Members.First(m => m.Active && m.UserId == user.Id).Id]),
        }),
    };

    public object GroupReply(User user, int id)
    {
        var (group, me) = Mine(user, id);
        var balances = Balances(group);
        return new
        {
            format = 1,
            group = new { group.Id, group.Name, group.Kind, group.Currency },
            me = new { memberId = me.Id, isOwner = me.Owner },
            members = group.Members.Select(m => new { m.Id, m.Name, role = m.Owner ? "owner" : "member", m.Active, hasAccount = m.UserId is not null, isMe = m == me }),
            expenses = group.Expenses.OrderByDescending(e => e.SpentOn).ThenByDescending(e => e.Id).Select(ExpenseJson),
            payments = group.Payments.OrderByDescending(p => p.PaidOn).ThenByDescending(p => p.Id)
                .Select(p => new { p.Id, p.From, p.To, amount = Money(p.Cents), p.PaidOn, p.Note }),
            balances = balances.Select(b => new { memberId = b.Key, amount = Money(b.Value) }),
            transfers = Transfers(balances).Select(t => new { from = t.From, to = t.To, amount = Money(t.Cents) }),
            invite = new { code = group.Invite, url = "https://expenses.example/join/" + group.Invite },
            friends = Friends(user, group).Select(f => new { userId = f.Id, f.Name }),
        };
    }

    public object ExpenseReply(User user, int id, int expenseId)
    {
        var (group, _) = Mine(user, id);
        var e = ExpenseOf(group, expenseId);
        return new { format = 1, expense = ExpenseJson(e), comments = e.Comments };
    }

    public object ActivityReply(User user, int id)
    {
        var (group, _) = Mine(user, id);
        return new
        {
            format = 1,
            activity = Enumerable.Reverse(group.Activity).Select(a => new
            {
                a.Id, a.MemberId, a.Kind, a.ExpenseId, a.Title, amount = a.Cents is long c ? Money(c) : (double?)null, a.OtherId, a.CreatedAt,
            }),
        };
    }

    public object StatsReply(User user, int id)
    {
        var (group, _) = Mine(user, id);
        var spent = group.Expenses;
        return new
        {
            format = 1,
            total = Money(spent.Sum(e => e.Cents)),
            byCategory = spent.GroupBy(e => e.Category).Select(c => new { category = c.Key, cents = c.Sum(e => e.Cents) })
                .OrderByDescending(c => c.cents).Select(c => new { c.category, amount = Money(c.cents) }),
            byMonth = spent.GroupBy(e => e.SpentOn[..7]).OrderBy(m => m.Key).Select(m => new { month = m.Key, amount = Money(m.Sum(e => e.Cents)) }),
            byMember = group.Members.Select(m => new
            {
                memberId = m.Id,
                paid = spent.Where(e => e.PaidBy == m.Id).Sum(e => e.Cents),
                share = spent.SelectMany(e => e.Shares).Where(s => s.MemberId == m.Id).Sum(s => s.Cents),
            }).Where(m => m.paid > 0 || m.share > 0).Select(m => new { m.memberId, paid = Money(m.paid), share = Money(m.share) }),
        };
    }

    string NewCode()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do code = string.Concat(Enumerable.Range(0, 8).Select(_ => letters[Random.Shared.Next(letters.Length)]));
        while (groups.Any(g => g.Invite == code));
        return code;
    }

    static (string Name, string Kind, string Currency) GroupFields(JsonObject body)
    {
        var name = Str(body["name"]);
        var kind = Str(body["kind"]);
        var currency = Str(body["currency"]).ToUpperInvariant();
        if (name.Length == 0) throw new Refused(400, "A group needs a name.");
        if (!Kinds.Contains(kind)) throw new Refused(400, "Unknown kind of group.");
        if (currency.Length != 3 || !currency.All(char.IsAsciiLetter)) throw new Refused(400, "A currency is a three-letter code.");
        return (name, kind, currency);
    }

    public object CreateGroup(User user, JsonObject body) => new { id = NewGroup(user, body).Id };

    Group NewGroup(User user, JsonObject body)
    {
        var (name, kind, currency) = GroupFields(body);
        var group = new Group { Id = Next(), Name = name, Kind = kind, Currency = currency, Invite = NewCode() };
        var me = new Member { Id = Next(), UserId = user.Id, Name = user.Name, Owner = true };
        group.Members.Add(me);
        groups.Add(group);
        Log(group, me, "member_joined", otherId: me.Id);
        return group;
    }

    public object UpdateGroup(User user, int id, JsonObject body)
    {
        var (group, _) = Owned(user, id);
        var (name, kind, currency) = GroupFields(body);
        if (currency != group.Currency && (group.Expenses.Count > 0 || group.Payments.Count > 0))
            throw new Refused(409, "The currency can't change once the group has expenses or payments.");
        (group.Name, group.Kind, group.Currency) = (name, kind, currency);
        return new { };
    }

    public object DeleteGroup(User user, int id)
    {
        var (group, _) = Owned(user, id);
        if (group.Expenses.Count > 0) throw new Refused(409, "This group has expenses: delete them before the group.");
        groups.Remove(group);
        return new { };
    }

    /// <summary>The throwaway sandbox: me as owner, two guests, and a few expenses.</summary>
    public object Demo(User user)
    {
        var group = NewGroup(user, new JsonObject { ["name"] = "Sandbox trip", ["kind"] = "trip", ["currency"] = "EUR" });
        var id = group.Id;
        var me = group.Members[0];
        var ana = AddMember(group, me, new Member { Id = Next(), Name = "Ana" });
        var ben = AddMember(group, me, new Member { Id = Next(), Name = "Ben" });
        JsonArray Entries(params (int Id, string Value)[] entries) => [.. entries.Select(e => new JsonObject { ["memberId"] = e.Id, ["value"] = e.Value })];
        var today = DateTime.Today;
        SaveExpense(user, id, null, new JsonObject
        {
            ["title"] = "Dinner", ["amount"] = 90, ["paidBy"] = me.Id, ["splitMode"] = "equal", ["category"] = "food",
            ["spentOn"] = today.AddDays(-2).ToString("yyyy-MM-dd"), ["entries"] = Entries((me.Id, "1"), (ana.Id, "1"), (ben.Id, "1")),
        });
        SaveExpense(user, id, null, new JsonObject
        {
            ["title"] = "Hotel", ["amount"] = 240, ["paidBy"] = ben.Id, ["splitMode"] = "percent", ["category"] = "accommodation",
            ["spentOn"] = today.AddDays(-1).ToString("yyyy-MM-dd"), ["entries"] = Entries((me.Id, "50"), (ana.Id, "25"), (ben.Id, "25")),
        });
        return new { id };
    }

    Member AddMember(Group group, Member by, Member member)
    {
        if (!group.Members.Contains(member)) group.Members.Add(member);
        member.Active = true;
        Log(group, by, "member_joined", otherId: member.Id);
        return member;
    }

    public object Join(User user, JsonObject body)
    {
        var code = Str(body["code"]).ToUpperInvariant();
        var group = groups.FirstOrDefault(g => g.Invite == code) ?? throw new Refused(404, "No group has this invite code.");
        var member = group.Members.FirstOrDefault(m => m.UserId == user.Id);
        if (member is not { Active: true })
        {
            member ??= new Member { Id = Next(), UserId = user.Id, Name = user.Name };
            AddMember(group, member, member);
        }
        return new { id = group.Id };
    }

    /// <summary>The shares in cents for the body's entries: the same checks as the program's split check.</summary>
    static List<(int, long, double?)> Shares(Group group, string mode, long cents, JsonArray? entries)
    {
        if (entries is null || entries.Count == 0) throw new Refused(400, "Nobody to split between.");
        var ids = entries.Select(e => Active(group, (int?)Num(e?["memberId"])).Id).ToList();
        if (ids.Distinct().Count() != ids.Count) throw new Refused(400, "Everybody takes one share.");
        var values = entries.Select(e => mode == "equal" ? 1 : Num(e?["value"])).ToList();
        if (values.Any(v => v is not (>= 0 and <= 1_000_000))) throw new Refused(400, "Every share needs a number.");
        var numbers = values.Select(v => v!.Value).ToList();
        var sum = numbers.Sum();
        double? Input(int i) => mode == "equal" ? null : numbers[i];
        if (mode == "exact")
        {
            if (numbers.Sum(Cents) != cents) throw new Refused(400, $"The amounts add up to {sum:0.00}, not {Money(cents):0.00}.");
            return [.. ids.Select((id, i) => (id, Cents(numbers[i]), Input(i)))];
        }
        if (mode == "percent" && Math.Abs(sum - 100) > 0.001) throw new Refused(400, $"The percentages add up to {sum:0.##}, not 100.");
        if (sum <= 0) throw new Refused(400, "The shares add up to nothing.");
        // Each gets the whole cents of its part; the cents left over go to the largest remainders.
        var parts = numbers.Select(n => cents * n / sum).ToList();
        var whole = parts.Select(p => (long)Math.Floor(p)).ToList();
        foreach (var i in Enumerable.Range(0, parts.Count).OrderByDescending(i => parts[i] - whole[i]).Take((int)(cents - whole.Sum())))
            whole[i]++;
        return [.. ids.Select((id, i) => (id, whole[i], Input(i)))];
    }

    public object SaveExpense(User user, int id, int? expenseId, JsonObject body)
    {
        var (group, me) = Mine(user, id);
        var expense = expenseId is null ? new Expense { Id = Next() }
            : ExpenseOf(group, expenseId);
        var title = Str(body["title"]);
        var cents = Cents(Num(body["amount"]) ?? 0);
        var mode = Str(body["splitMode"]);
        var spentOn = Str(body["spentOn"]);
        if (title.Length == 0) throw new Refused(400, "An expense needs a title.");
        if (cents is <= 0 or >= 1_000_000_000) throw new Refused(400, "The amount is not right.");
        if (!Modes.Contains(mode)) throw new Refused(400, "Unknown way to split.");
        if (!DateTime.TryParseExact(spentOn, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new Refused(400, "The date is not right.");
        var paidBy = Active(group, (int?)Num(body["paidBy"])).Id;
        expense.Shares = Shares(group, mode, cents, body["entries"] as JsonArray);
        (expense.Title, expense.Cents, expense.PaidBy, expense.Mode, expense.SpentOn) = (title, cents, paidBy, mode, spentOn);
        expense.Category = Str(body["category"]) is { Length: > 0 } category ? category : "other";
        expense.Note = Str(body["note"]) is { Length: > 0 } note ? note : null;
        if (expenseId is null) group.Expenses.Add(expense);
        Log(group, me, expenseId is null ? "expense_added" : "expense_edited", expense.Id, title, cents);
        return new { id = expense.Id };
    }

    public object DeleteExpense(User user, int id, int expenseId)
    {
        var (group, me) = Mine(user, id);
        var expense = ExpenseOf(group, expenseId);
        group.Expenses.Remove(expense);
        Log(group, me, "expense_deleted", null, expense.Title, expense.Cents);
        return new { };
    }

    public object AddComment(User user, int id, int expenseId, JsonObject body)
    {
        var (group, me) = Mine(user, id);
        var expense = ExpenseOf(group, expenseId);
        var text = Str(body["body"]);
        if (text.Length is 0 or > 1000) throw new Refused(400, "A comment is 1 to 1000 characters.");
        var comment = new Comment(Next(), me.Id, text, Now);
        expense.Comments.Add(comment);
        Log(group, me, "comment_added", expense.Id, expense.Title);
        return new { id = comment.Id };
    }

    public object DeleteComment(User user, int id, int commentId)
    {
        var (group, me) = Mine(user, id);
        var expense = group.Expenses.FirstOrDefault(e => e.Comments.Any(c => c.Id == commentId)) ?? throw new Refused(404, "No such comment.");
        var comment = expense.Comments.First(c => c.Id == commentId);
        if (comment.MemberId != me.Id && !me.Owner) throw new Refused(403, "Only its author or the owner can delete a comment.");
        expense.Comments.Remove(comment);
        return new { };
    }

    public object AddPayment(User user, int id, JsonObject body)
    {
        var (group, me) = Mine(user, id);
        var from = Active(group, (int?)Num(body["from"]));
        var to = Active(group, (int?)Num(body["to"]));
        var cents = Cents(Num(body["amount"]) ?? 0);
        if (from == to) throw new Refused(400, "A payment goes between two different people.");
        if (cents <= 0) throw new Refused(400, "The amount is not right.");
        var paidOn = Str(body["paidOn"]) is { Length: > 0 } day ? day : DateTime.Today.ToString("yyyy-MM-dd");
        var payment = new Payment(Next(), from.Id, to.Id, cents, paidOn, Str(body["note"]) is { Length: > 0 } note ? note : null);
        group.Payments.Add(payment);
        Log(group, me, "payment_added", null, $"{from.Name} → {to.Name}", cents);
        return new { id = payment.Id };
    }

    public object DeletePayment(User user, int id, int paymentId)
    {
        var (group, me) = Mine(user, id);
        var payment = group.Payments.FirstOrDefault(p => p.Id == paymentId) ?? throw new Refused(404, "No such payment.");
        group.Payments.Remove(payment);
        Log(group, me, "payment_deleted", null, $"{group.Members.First(m => m.Id == payment.From).Name} → {group.Members.First(m => m.Id == payment.To).Name}", payment.Cents);
        return new { };
    }

    public object NewInvite(User user, int id)
    {
        var (group, _) = Owned(user, id);
        group.Invite = NewCode();
        return new { code = group.Invite };
    }

    /// <summary>A guest by name, or a friend by user id.</summary>
    public object AddMember(User user, int id, JsonObject body)
    {
        var (group, me) = Owned(user, id);
        if (body["userId"] is not null)
        {
            var friend = Friends(user, group).FirstOrDefault(f => f.Id == (int?)Num(body["userId"]))
                ?? throw new Refused(400, "Only people from your other groups can be added.");
            var member = group.Members.FirstOrDefault(m => m.UserId == friend.Id) ?? new Member { Id = Next(), UserId = friend.Id, Name = friend.Name };
            return new { id = AddMember(group, me, member).Id };
        }
        var name = Str(body["name"]);
        if (name.Length == 0) throw new Refused(400, "A guest needs a name.");
        return new { id = AddMember(group, me, new Member { Id = Next(), Name = name }).Id };
    }

    public object RenameGuest(User user, int id, int memberId, JsonObject body)
    {
        var (group, _) = Owned(user, id);
        var guest = Active(group, memberId);
        var name = Str(body["name"]);
        if (guest.UserId is not null) throw new Refused(400, "Only guests can be renamed.");
        if (name.Length == 0) throw new Refused(400, "A guest needs a name.");
        guest.Name = name;
        return new { };
    }

    /// <summary>The owner removes others; anybody else removes only themself (leaves). They stay, inactive.</summary>
    public object RemoveMember(User user, int id, int memberId)
    {
        var (group, me) = Mine(user, id);
        var member = Active(group, memberId);
        if (member.Owner) throw new Refused(400, "The owner can't be removed.");
        if (member != me && !me.Owner) throw new Refused(403, "Only the group's owner can do this.");
        member.Active = false;
        Log(group, me, "member_left", otherId: member.Id);
        return new { };
    }
}
