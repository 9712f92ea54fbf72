using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZaldaDex.Core;

namespace ZaldaDex.Expenses.Data;

/// <summary>Thin wrapper over Account.AppApiAsync. All money and permission
/// rules live on the server; this only reads and relays.</summary>
public sealed class ExpensesApi(Account account)
{
  public sealed record Result(bool Ok, string? Error, int? Id);

  /// <summary>The server's message on a 403 (empty if it sent none), null otherwise.</summary>
  public string? Refused { get; private set; }

  async Task<Result> WriteAsync(HttpMethod method, string path,
                                JsonObject? body = null)
  {
    var (code, json) = await account.AppApiAsync(method, path, body);
    // Any 2xx counts as success, even one with no body, since json may be null.
    var ok = code is >= 200 and < 300;
    string? error = null;
    // Only a non-empty string error on a failed call is kept; otherwise Error stays null and the
    // caller shows its own message.
    if (!ok && json?["error"] is JsonValue e && e.TryGetValue<string>(out var text)
        && text.Length > 0) error = text;
    // System.Text.Json reads JSON numbers as doubles here, so the id is cast down; a fraction is
    // truncated, e.g. 12.0 gives 12.
    int? id = json?["id"] is JsonValue idValue && idValue.TryGetValue<double>(out var number)
      ? (int)number : null;
    return new Result(ok, error, id);
  }

  /// <summary>Same path shape as Account.AppApiAsync, but answers out of the
  /// demo table with no network at all when App.Demo is set. A 403 keeps
  /// its server message in Refused so the screens can show it instead of
  /// falling back to a generic error.</summary>
  async Task<JsonNode?> ReadAsync(string path)
  {
    // The slice drops "/app/", so "/app/groups/3" looks up "groups/3" in the demo table; every
    // read path must keep that prefix.
    if (App.Demo) return App.DemoPart(path["/app/".Length..]);
    var (code, json) = await account.AppApiAsync(HttpMethod.Get, path);
    // Each read overwrites Refused, so it describes only the latest call and is null again after
    // any non-403 answer.
    Refused = code != 403 ? null
      : json?["error"] is JsonValue e && e.TryGetValue<string>(out var text) ? text : "";
    return json;
  }

  public async Task<IReadOnlyList<GroupSummary>?> GroupsAsync()
    => Model.ParseGroups(await ReadAsync("/app/groups"));

  public async Task<GroupData?> GroupAsync(int id)
    => Model.ParseGroupData(await ReadAsync($"/app/groups/{id}"));

  public async Task<(Expense, IReadOnlyList<Comment>)?> ExpenseAsync(
    int groupId, int expenseId)
    => Model.ParseExpenseDetail(await ReadAsync($"/app/groups/{groupId}/expenses/{expenseId}"));

  public async Task<IReadOnlyList<ActivityItem>?> ActivityAsync(int groupId)
    => Model.ParseActivity(await ReadAsync($"/app/groups/{groupId}/activity"));

  public async Task<Stats?> StatsAsync(int groupId)
    => Model.ParseStats(await ReadAsync($"/app/groups/{groupId}/stats"));

  /// <summary>
  /// Only the name is trimmed; kind and currency go to the server exactly as passed.
  /// </summary>
  static JsonObject GroupBody(string name, string kind, string currency)
    => new() { ["name"] = name.Trim(), ["kind"] = kind, ["currency"] = currency };

  public Task<Result> CreateGroupAsync(string name, string kind, string currency)
    => WriteAsync(HttpMethod.Post, "/groups", GroupBody(name, kind, currency));

  public Task<Result> UpdateGroupAsync(int id, string name, string kind, string currency)
    => WriteAsync(HttpMethod.Patch, $"/groups/{id}", GroupBody(name, kind, currency));

  /// <summary>Owner only; the server's message (for example that the group
  /// has expenses) rides in Error.</summary>
  public Task<Result> DeleteGroupAsync(int id)
    => WriteAsync(HttpMethod.Delete, $"/groups/{id}");

  /// <summary>Owner only. The fixed, throwaway sandbox group.</summary>
  public Task<Result> DemoAsync()
    => WriteAsync(HttpMethod.Post, "/demo", new JsonObject());

  /// <summary>
  /// Codes are sent trimmed and in upper case, so " ab12 " and "AB12" join the same group.
  /// </summary>
  public Task<Result> JoinAsync(string code)
    => WriteAsync(HttpMethod.Post, "/join", new JsonObject { ["code"] = code.Trim().ToUpperInvariant() });

  /// <summary>expenseId null creates a new expense.</summary>
  public Task<Result> SaveExpenseAsync(int groupId, int? expenseId, JsonObject body)
    => expenseId is int id
      ? WriteAsync(HttpMethod.Patch, $"/groups/{groupId}/expenses/{id}", body)
      : WriteAsync(HttpMethod.Post, $"/groups/{groupId}/expenses", body);

  public Task<Result> DeleteExpenseAsync(int groupId, int expenseId)
    => WriteAsync(HttpMethod.Delete, $"/groups/{groupId}/expenses/{expenseId}");

  public Task<Result> AddCommentAsync(int groupId, int expenseId, string body)
    => WriteAsync(HttpMethod.Post, $"/groups/{groupId}/expenses/{expenseId}/comments",
      new JsonObject { ["body"] = body.Trim() });

  public Task<Result> DeleteCommentAsync(int groupId, int commentId)
    => WriteAsync(HttpMethod.Delete, $"/groups/{groupId}/comments/{commentId}");

  public Task<Result> AddPaymentAsync(int groupId, int from, int to,
                                      double amount, string paidOn, string? note = null)
    => WriteAsync(HttpMethod.Post, $"/groups/{groupId}/payments",
      new JsonObject
      {
        ["from"] = from, ["to"] = to, ["amount"] = amount,
        ["paidOn"] = paidOn, ["note"] = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
      });

  /// <summary>
  /// Writes use paths without "/app/" and ignore App.Demo, so in demo mode they still reach the
  /// service.
  /// </summary>
  public Task<Result> DeletePaymentAsync(int groupId, int paymentId)
    => WriteAsync(HttpMethod.Delete, $"/groups/{groupId}/payments/{paymentId}");

  /// <summary>Owner only: replaces the group's one standing invite code.</summary>
  public Task<Result> NewInviteAsync(int groupId)
    => WriteAsync(HttpMethod.Post, $"/groups/{groupId}/invite", new JsonObject());

  /// <summary>Owner only: a guest member with no login, just a name.</summary>
  public Task<Result> AddGuestAsync(int groupId, string name)
    => WriteAsync(HttpMethod.Post, $"/groups/{groupId}/members",
      new JsonObject { ["name"] = name.Trim() });

  /// <summary>Owner only: add a registered friend by their numeric id.</summary>
  public Task<Result> AddFriendAsync(int groupId, int userId)
    => WriteAsync(HttpMethod.Post, $"/groups/{groupId}/members",
      new JsonObject { ["userId"] = userId });

  /// <summary>Owner only, guests only (the server enforces both).</summary>
  public Task<Result> RenameGuestAsync(int groupId, int memberId, string name)
    => WriteAsync(HttpMethod.Patch, $"/groups/{groupId}/members/{memberId}",
      new JsonObject { ["name"] = name.Trim() });

  public Task<Result> RemoveMemberAsync(int groupId, int memberId)
    => WriteAsync(HttpMethod.Delete, $"/groups/{groupId}/members/{memberId}");
}

public sealed record GroupSummary(int Id, string Name, string Kind, string Currency,
                                  int Members, int Expenses, double Total, double MyBalance);

public sealed record GroupInfo(int Id, string Name, string Kind, string Currency);
