/*
 * Turns server JSON into the app's records, and checks and encodes the split typed in the expense
 * form. The whole-response parsers (groups, group data, expense detail, activity, stats) return
 * null unless the top-level "format" number equals AppFormat. The small reader helpers substitute
 * defaults for absent or mistyped fields instead of throwing. CheckSplit uses ParseAmount or
 * ParseNumber on each member's typed value to decide whether saving is allowed. ExpenseBody sends
 * those same strings on.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaldaDex.Expenses.Data;

/// <summary>JSON parsing and the split checks for the expense form.</summary>
public static class Model
{
	public const int AppFormat = 1;
	public static readonly string[] GroupKinds = ["trip", "flat", "couple", "event", "other"];
	public static readonly Dictionary<string, string> KindIcons = new() { ["trip"] = "🧳", ["flat"] = "🏠", ["couple"] = "💞", ["event"] = "🎉", ["other"] = "👥" };
	public static readonly (string Code, string Icon)[] Categories =
	[
		("food", "🍽️"), ("groceries", "🛒"), ("transport", "🚗"), ("accommodation", "🏨"), ("rent", "🔑"), ("utilities", "💡"),
		("entertainment", "🎟️"), ("shopping", "🛍️"), ("health", "💊"), ("gifts", "🎁"), ("other", "🧾")
	];
	/// <summary>
	/// CheckSplit treats any mode other than "equal", "exact" and "percent" the way it treats
	/// "shares".
	/// </summary>
	public static readonly string[] SplitModes = ["equal", "shares", "percent", "exact"];
	public static readonly string[] Currencies = ["EUR", "RON", "HUF", "USD", "GBP", "CHF", "PLN", "CZK"];

	/// <summary>
	/// An unknown code makes FirstOrDefault return the default tuple, whose Icon is null, so ??
	/// falls back to the receipt icon.
	/// </summary>
	public static string CategoryIcon(string code) => Categories.FirstOrDefault(c => c.Code == code).Icon ?? "🧾";
	public static string KindIcon(string kind) => KindIcons.TryGetValue(kind, out var icon) ? icon : "👥";

	/// <summary>
	/// Numbers are read as double and truncated toward zero when cast, so 3.9 becomes 3. A missing,
	/// null or non-numeric node yields the fallback.
	/// </summary>
	private static int Int(JsonNode? node, int fallback = 0) => node is JsonValue v && v.TryGetValue(out double d) ? (int)d : fallback;
	private static int? IntOrNull(JsonNode? node) => node is JsonValue v && v.TryGetValue(out double d) ? (int)d : null;
	private static double Dbl(JsonNode? node) => node is JsonValue v && v.TryGetValue(out double d) ? d : 0;
	private static double? DblOrNull(JsonNode? node) => node is JsonValue v && v.TryGetValue(out double d) ? d : null;
	private static string Str(JsonNode? node, string fallback = "") => node is JsonValue v && v.TryGetValue(out string? s) ? s! : fallback;
	private static string? StrOrNull(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;
	private static bool Bool(JsonNode? node, bool fallback = false) => node is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
	/// <summary>
	/// A non-array node gives an empty sequence, and array items that are not objects are skipped.
	/// </summary>
	private static IEnumerable<JsonObject> List(JsonNode? node) => node is JsonArray arr ? arr.OfType<JsonObject>() : [];
	private static bool FormatOk(JsonNode? json) => Int(json?["format"]) == AppFormat;

	public static IReadOnlyList<GroupSummary>? ParseGroups(JsonNode json) => !FormatOk(json) ? null
		: List(json["groups"]).Select(g => new GroupSummary(Int(g["id"]), Str(g["name"]), Str(g["kind"], "other"), Str(g["currency"], "EUR"), Int(g["members"]), Int(g["expenses"]), Dbl(g["total"]), Dbl(g["myBalance"]))).ToList();

	public static Expense ParseExpense(JsonObject e) => new(
		Int(e["id"]), Str(e["title"]), Dbl(e["amount"]), Int(e["paidBy"]), Str(e["splitMode"], "equal"), Str(e["category"], "other"), Str(e["spentOn"]), StrOrNull(e["note"]),
		List(e["shares"]).Select(s => new Share(Int(s["memberId"]), Dbl(s["amount"]), DblOrNull(s["input"]))).ToList(), Int(e["comments"]));

	public static GroupData? ParseGroupData(JsonNode json)
	{
		// Besides the format check, both "group" and "me" must be JSON objects, otherwise there is
		// no result.
		if (!FormatOk(json) || json["group"] is not JsonObject group || json["me"] is not JsonObject me) return null;
		return new GroupData(
			new GroupInfo(Int(group["id"]), Str(group["name"]), Str(group["kind"], "other"), Str(group["currency"], "EUR")),
			Int(me["memberId"]), Bool(me["isOwner"]),
			List(json["members"]).Select(m => new Member(Int(m["id"]), Str(m["name"]), Str(m["role"], "member"), Bool(m["active"], true), Bool(m["hasAccount"]), Bool(m["isMe"]))).ToList(),
			List(json["expenses"]).Select(ParseExpense).ToList(),
			List(json["payments"]).Select(p => new Payment(Int(p["id"]), Int(p["from"]), Int(p["to"]), Dbl(p["amount"]), Str(p["paidOn"]), StrOrNull(p["note"]))).ToList(),
			List(json["balances"]).ToDictionary(b => Int(b["memberId"]), b => Dbl(b["amount"])),
			List(json["transfers"]).Select(t => new Transfer(Int(t["from"]), Int(t["to"]), Dbl(t["amount"]))).ToList(),
			Str(json["invite"]?["code"]), Str(json["invite"]?["url"]),
			List(json["friends"]).Select(f => new Friend(Int(f["userId"]), Str(f["name"]))).ToList());
	}

	public static (Expense Expense, IReadOnlyList<Comment> Comments)? ParseExpenseDetail(JsonNode json) => !FormatOk(json) || json["expense"] is not JsonObject e ? null
		: (ParseExpense(e), List(json["comments"]).Select(c => new Comment(Int(c["id"]), Int(c["memberId"]), Str(c["body"]), Str(c["createdAt"]))).ToList());

	/// <summary>
	/// The nullable fields stay null when absent, so a missing amount is distinguishable from 0.
	/// </summary>
	public static IReadOnlyList<ActivityItem>? ParseActivity(JsonNode json) => !FormatOk(json) ? null
		: List(json["activity"]).Select(a => new ActivityItem(Int(a["id"]), IntOrNull(a["memberId"]), Str(a["kind"]), IntOrNull(a["expenseId"]), StrOrNull(a["title"]), DblOrNull(a["amount"]), IntOrNull(a["otherId"]), Str(a["createdAt"]))).ToList();

	public static Stats? ParseStats(JsonNode json) => !FormatOk(json) ? null : new Stats(Dbl(json["total"]),
		List(json["byCategory"]).Select(c => (Str(c["category"]), Dbl(c["amount"]))).ToList(),
		List(json["byMonth"]).Select(m => (Str(m["month"]), Dbl(m["amount"]))).ToList(),
		List(json["byMember"]).Select(m => (Int(m["memberId"]), Dbl(m["paid"]), Dbl(m["share"]))).ToList());

	/// <summary>
	/// Spaces are stripped and a comma becomes the decimal point, so "1 234,5" gives 1234.5. Only 1
	/// to 7 digits with up to 2 decimals pass, and signs, exponents and "12.345" are rejected. "0"
	/// and "0.00" match but return null because the value must be positive.
	/// </summary>
	public static double? ParseAmount(string text)
	{
		var t = text.Trim().Replace(" ", "").Replace(',', '.');
		if (!Regex.IsMatch(t, @"^\d{1,7}(\.\d{1,2})?$")) return null;
		var v = double.Parse(t, CultureInfo.InvariantCulture);
		return v > 0 ? v : null;
	}

	/// <summary>
	/// Unlike ParseAmount, this keeps inner spaces, allows exponents ("1e2" is 100) and zero, and
	/// caps at 1,000,000 inclusive.
	/// </summary>
	public static double? ParseNumber(string text) => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 && v <= 1_000_000 ? v : null;

	/// <summary>
	/// Rounds half away from zero, so 0.125 gives 13 cents where default banker's rounding would
	/// give 12.
	/// </summary>
	public static long ToCents(double amount) => (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);

	/// <summary>The split problem behind save being greyed out, or null when there is a valid split.</summary>
	public static SplitProblem? CheckSplit(string mode, double amount, IReadOnlyDictionary<int, string> values)
	{
		// Checked before the mode, so even an equal split needs at least one member.
		if (values.Count == 0) return new SplitProblem.NoOne();
		if (mode == "equal") return null;
		// ParseAmount rejects zero, so in exact mode a literal "0" is allowed separately as a zero
		// share. "0.00" still counts as missing.
		var numbers = values.Values.Select<string, double?>(v => mode switch
		{
			"exact" => ParseAmount(v) ?? (v.Trim() == "0" ? 0 : null),
			_ => ParseNumber(v)
		}).ToList();
		// One unreadable value makes the whole split Missing before any sum is reported.
		if (numbers.Any(n => n is null)) return new SplitProblem.Missing();
		var sum = numbers.Sum(n => n!.Value);
		// Exact mode compares in cents, so 10.10 + 20.20 matches 30.30 despite float error.
		// Percent tolerates 0.001, so 33.33 + 33.33 + 33.34 passes while three 33.33 give
		// PercentSum(99.99). Shares only need a positive total.
		return mode switch
		{
			"exact" => ToCents(sum) == ToCents(amount) ? null : new SplitProblem.AmountSum(sum),
			"percent" => Math.Abs(sum - 100) <= 0.001 ? null : new SplitProblem.PercentSum(sum),
			_ => sum > 0 ? null : new SplitProblem.Missing()
		};
	}

	/// <summary>The request body for a new expense.</summary>
	public static JsonObject ExpenseBody(string title, double amount, int paidBy, string mode,
		IReadOnlyDictionary<int, string> values, string category, string spentOn, string? note)
	{
		var entries = new JsonArray();
		// Entries are ordered by member id. Equal mode sends 1 per member; other modes send the
		// typed string with a dot decimal, unparsed.
		foreach (var (id, value) in values.OrderBy(p => p.Key))
			entries.Add(new JsonObject { ["memberId"] = id, ["value"] = mode == "equal" ? 1 : (JsonNode?)value.Trim().Replace(',', '.') });
		// A blank or whitespace-only note is sent as JSON null.
		return new JsonObject
		{
			["title"] = title.Trim(), ["amount"] = amount, ["paidBy"] = paidBy, ["splitMode"] = mode, ["entries"] = entries,
			["category"] = category, ["spentOn"] = spentOn, ["note"] = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
		};
	}
}
