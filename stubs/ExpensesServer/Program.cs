// Stand-in for the expenses server, which is not here: the paths that the program's ExpensesApi
// calls, over the in-memory Store, plus the sign-in stand-in (/signin) and the release feed
// (/releases, the file releases.json beside it). Listens on http://localhost:5080 unless --urls says.
using System.Text.Json.Nodes;
using ExpensesServer;

var app = Server.Build(args, new Store());
app.Run();

namespace ExpensesServer
{
    public static class Server
    {
        public static WebApplication Build(string[] args, Store store)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://localhost:5080");
            var app = builder.Build();

            // Every call but sign-in needs a signed-in account; reads under /app/ a paid one too.
            IResult Do(HttpContext context, Func<User, object> act, bool read = false)
            {
                lock (store)
                {
                    var header = context.Request.Headers.Authorization.ToString();
                    var user = store.ByToken(header.StartsWith("Bearer ") ? header[7..] : null);
                    if (user is null) return Results.Json(new { error = "Sign in first." }, statusCode: 401);
                    if (read && !user.Paid)
                        return Results.Json(new { error = "This account has no subscription. Subscribe to see your groups." }, statusCode: 403);
                    return Answer(() => act(user));
                }
            }

            // The reply, or a refusal with its code and message.
            static IResult Answer(Func<object> act)
            {
                try { return Results.Json(act()); }
                catch (Refused refused) { return Results.Json(new { error = refused.Message }, statusCode: refused.Code); }
            }

            app.MapPost("/signin", (JsonObject body) => { lock (store) return Answer(() => store.SignIn(body)); });
            app.MapGet("/releases", () => Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "releases.json")), "application/json"));

            app.MapGet("/app/groups", (HttpContext c) => Do(c, store.Groups, true));
            app.MapGet("/app/groups/{id}", (HttpContext c, int id) => Do(c, u => store.GroupReply(u, id), true));
            app.MapGet("/app/groups/{id}/expenses/{eid}", (HttpContext c, int id, int eid) => Do(c, u => store.ExpenseReply(u, id, eid), true));
            app.MapGet("/app/groups/{id}/activity", (HttpContext c, int id) => Do(c, u => store.ActivityReply(u, id), true));
            app.MapGet("/app/groups/{id}/stats", (HttpContext c, int id) => Do(c, u => store.StatsReply(u, id), true));

            app.MapPost("/groups", (HttpContext c, JsonObject b) => Do(c, u => store.CreateGroup(u, b)));
            app.MapPatch("/groups/{id}", (HttpContext c, int id, JsonObject b) => Do(c, u => store.UpdateGroup(u, id, b)));
            app.MapDelete("/groups/{id}", (HttpContext c, int id) => Do(c, u => store.DeleteGroup(u, id)));
            app.MapPost("/demo", (HttpContext c) => Do(c, store.Demo));
            app.MapPost("/join", (HttpContext c, JsonObject b) => Do(c, u => store.Join(u, b)));
            app.MapPost("/groups/{id}/expenses", (HttpContext c, int id, JsonObject b) => Do(c, u => store.SaveExpense(u, id, null, b)));
            app.MapPatch("/groups/{id}/expenses/{eid}", (HttpContext c, int id, int eid, JsonObject b) => Do(c, u => store.SaveExpense(u, id, eid, b)));
            app.MapDelete("/groups/{id}/expenses/{eid}", (HttpContext c, int id, int eid) => Do(c, u => store.DeleteExpense(u, id, eid)));
            app.MapPost("/groups/{id}/expenses/{eid}/comments", (HttpContext c, int id, int eid, JsonObject b) => Do(c, u => store.AddComment(u, id, eid, b)));
            app.MapDelete("/groups/{id}/comments/{cid}", (HttpContext c, int id, int cid) => Do(c, u => store.DeleteComment(u, id, cid)));
            app.MapPost("/groups/{id}/payments", (HttpContext c, int id, JsonObject b) => Do(c, u => store.AddPayment(u, id, b)));
            app.MapDelete("/groups/{id}/payments/{pid}", (HttpContext c, int id, int pid) => Do(c, u => store.DeletePayment(u, id, pid)));
            app.MapPost("/groups/{id}/invite", (HttpContext c, int id) => Do(c, u => store.NewInvite(u, id)));
            app.MapPost("/groups/{id}/members", (HttpContext c, int id, JsonObject b) => Do(c, u => store.AddMember(u, id, b)));
            app.MapPatch("/groups/{id}/members/{mid}", (HttpContext c, int id, int mid, JsonObject b) => Do(c, u => store.RenameGuest(u, id, mid, b)));
            app.MapDelete("/groups/{id}/members/{mid}", (HttpContext c, int id, int mid) => Do(c, u => store.RemoveMember(u, id, mid)));
            return app;
        }
    }
}
