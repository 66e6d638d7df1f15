// A stand-in for the Wing server, so Wing runs and is tested on this machine: sessions, sign-in,
// plans and paying that always answer unpaid, and replies and answers worked out from what Wing
// sends. Start it on loopback: dotnet run --project stubs/WingServer -- --urls http://127.0.0.1:8790
// Environment: WING_STUB_ACCESS_SECONDS sets how long an access token lives (default 900),
// WING_STUB_AMBIENT_PER_HOUR how many reads Wing may ask for on its own in an hour (default 30).
using System.Globalization;
using System.Text.Json.Nodes;
using WingServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var ambientPerHour = int.TryParse(Environment.GetEnvironmentVariable("WING_STUB_AMBIENT_PER_HOUR"), out var h) ? h : 30;
var lifetime = TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("WING_STUB_ACCESS_SECONDS"), out var s) ? s : 900);
var store = new Store(lifetime);
var requests = 0;
const int FreeMessages = 15;
var monthly = new Dictionary<string, int> { ["pro"] = 150, ["max"] = 1000 };
var packs = new Dictionary<string, int> { ["reads_30"] = 30, ["reads_65"] = 65, ["reads_140"] = 140 };

IResult Error(int status, string error, string? message = null, JsonObject? more = null)
{
    var body = more ?? new JsonObject();
    body["error"] = error;
    if (message is not null) body["message"] = message;
    return Results.Json(body, statusCode: status);
}

string? Bearer(HttpContext c) =>
    c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h[7..] : null;

async Task<JsonObject> Body(HttpContext c)
{
    try { return await c.Request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject(); }
    catch { return new JsonObject(); }
}

string Here(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

// Everything under /v1 but sign-in itself needs a live access token.
app.Use(async (c, next) =>
{
    var path = c.Request.Path.Value ?? "";
    if (path.StartsWith("/v1/") && !path.StartsWith("/v1/auth/"))
    {
        if (store.ByAccess(Bearer(c)) is not { } account)
        {
            await Error(401, "unauthorized").ExecuteAsync(c);
            return;
        }
        c.Items["account"] = account;
    }
    await next();
});

Account Me(HttpContext c) => (Account)c.Items["account"]!;

JsonObject Billing(Account a) => new()
{
    ["plan"] = a.Plan,
    ["pack_reads_left"] = a.PackReads,
    ["billed_by"] = a.BilledBy,
    ["subscription"] = a.Plan == "free" ? null : new JsonObject { ["status"] = "active", ["interval"] = a.Interval },
};

string ResetsOn() => new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

// One message or read from the account's allowance; the refusal when there is none left.
IResult? Spend(Account a, bool counts)
{
    lock (store.Gate)
    {
        if (!counts) return null;
        if (a.Plan == "free")
        {
            if (a.FreeUsed >= FreeMessages) return Error(402, "paywall", more: new JsonObject { ["needs"] = "pro", ["reason"] = "free_used" });
            a.FreeUsed++;
            return null;
        }
        if (a.ReadsUsed < monthly[a.Plan]) { a.ReadsUsed++; return null; }
        if (a.PackReads > 0) { a.PackReads--; return null; }
        return a.Plan == "pro"
            ? Error(402, "paywall", more: new JsonObject { ["needs"] = "max", ["reason"] = "reads_used", ["can_add_reads"] = true, ["resets_on"] = ResetsOn() })
            : Error(429, "monthly_limit", more: new JsonObject { ["can_add_reads"] = true, ["resets_on"] = ResetsOn() });
    }
}

// Talk with Wing (questions, a call's advice) is unlimited on a paid plan; on Free each is one of its messages.
bool TalkCounts(Account a) => a.Plan == "free";

void Remember(Account a, string what, JsonObject detail)
{
    detail["what"] = what;
    detail["at"] = DateTime.UtcNow.ToString("O");
    lock (store.Gate) a.History.Add(detail);
}

app.MapGet("/health", () => Results.Json(new JsonObject { ["ok"] = true }));

// ---- sessions and sign-in

app.MapPost("/v1/auth/anonymous", () => Results.Json(store.Issue(new Account())));

app.MapPost("/v1/auth/refresh", async (HttpContext c) =>
    store.Rotate((string?)(await Body(c))["refresh_token"] ?? "") is { } pair ? Results.Json(pair) : Error(401, "session_ended"));

app.MapPost("/v1/auth/logout", async (HttpContext c) =>
{
    store.EndSession(Bearer(c), (string?)(await Body(c))["refresh_token"]);
    return Results.Json(new JsonObject { ["ok"] = true });
});

app.MapPost("/v1/auth/google/start", async (HttpContext c) =>
{
    var body = await Body(c);
    if ((string?)body["code_challenge_method"] != "S256" || (string?)body["code_challenge"] is not { Length: > 0 } challenge)
        return Error(400, "bad_request");
    // Google's page is a sign-in service this stand-in doesn't rebuild: it says which address signed
    // in, and prints the link that page would send back.
    var who = store.ByAccess(Bearer(c));
    var email = $"google.user.{Ids.Token(2)}@gmail.example";
    var code = store.StartSignIn(challenge, email, "google", who?.Id, "gc_");
    return Results.Json(new JsonObject
    {
        ["authorization_url"] = "https://accounts.google.example/o/oauth2/v2/auth?client_id=wing&state=" + code[..8],
    });
});

app.MapPost("/v1/auth/email/start", async (HttpContext c) =>
{
    var body = await Body(c);
    var email = ((string?)body["email"] ?? "").Trim();
    if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")
        || (string?)body["code_challenge"] is not { Length: > 0 } challenge)
        return Error(400, "bad_email");
    // The mail is not sent: the link it would carry is printed.
    store.StartSignIn(challenge, email.ToLowerInvariant(), "email", store.ByAccess(Bearer(c))?.Id, "wml_");
    return Results.Json(new JsonObject { ["ok"] = true });
});

async Task<IResult> FinishAsync(HttpContext c, string field)
{
    var body = await Body(c);
    var account = store.FinishSignIn((string?)body[field] ?? "", (string?)body["code_verifier"] ?? "");
    return account is null ? Error(400, "invalid_grant") : Results.Json(store.Issue(account));
}

app.MapPost("/v1/auth/exchange", async Task<IResult> (HttpContext c) => await FinishAsync(c, "code"));
app.MapPost("/v1/auth/email/verify", async Task<IResult> (HttpContext c) => await FinishAsync(c, "token"));

// ---- the account

JsonObject Profile(Account a) => new()
{
    ["id"] = a.Id,
    ["kind"] = a.Kind,
    ["identities"] = a.Email is null ? new JsonArray()
        : new JsonArray(new JsonObject { ["provider"] = a.Provider, ["email"] = a.Email }),
};

app.MapGet("/v1/me", (HttpContext c) => Results.Json(Profile(Me(c))));

app.MapDelete("/v1/me", (HttpContext c) =>
{
    var a = Me(c);
    // Deleting a signed-in account asks for a fresh sign-in after a while.
    if (a.Kind == "account" && DateTime.UtcNow - a.SignedInAt > TimeSpan.FromHours(1)) return Error(401, "reauth_required");
    var stores = a.BilledBy is "app_store" or "google_play" ? new JsonArray(a.BilledBy) : new JsonArray();
    store.Delete(a);
    return Results.Json(new JsonObject { ["deleted"] = true, ["cancel_in_store"] = stores });
});

app.MapGet("/v1/me/billing", (HttpContext c) => Results.Json(Billing(Me(c))));

app.MapGet("/v1/export", (HttpContext c) =>
{
    var a = Me(c);
    lock (store.Gate)
    {
        var data = Profile(a);
        data["plan"] = a.Plan;
        data["matches"] = new JsonArray(a.Matches.Values.Select(m => (JsonNode)Answers.Json(m)).ToArray());
        data["history"] = new JsonArray(a.History.Select(h => h.DeepClone()).ToArray());
        return Results.Json(data);
    }
});

// ---- asking

Match MatchFor(Account a, string label, string app)
{
    lock (store.Gate)
    {
        var found = a.Matches.Values.FirstOrDefault(m => m.Name == label);
        if (found is null)
        {
            found = new Match("m_" + Ids.Token(6), label, new List<string> { app }, app);
            a.Matches[found.Id] = found;
        }
        else if (!found.Apps.Contains(app)) found.Apps.Add(app);
        return found;
    }
}

app.MapPost("/v1/suggest", async (HttpContext c) =>
{
    var a = Me(c);
    var body = await Body(c);
    if ((string?)body["match_id"] is { Length: > 0 } matchId && !a.Matches.ContainsKey(matchId)) return Error(404, "not_found");
    if (Answers.TheirLast((string?)body["screen_text"] ?? "") is null) return Error(422, "nothing_readable");
    // Reads Wing does on its own never count, but there is a limit to how often it may ask.
    var ambient = (string?)body["source"] == "ambient";
    if (ambient)
        lock (store.Gate)
        {
            a.AmbientAsks.RemoveAll(t => t < DateTime.UtcNow.AddHours(-1));
            if (a.AmbientAsks.Count >= ambientPerHour) return Error(429, "auto_limit");
            a.AmbientAsks.Add(DateTime.UtcNow);
        }
    if (Spend(a, !ambient) is { } refused) return refused;
    var id = "r_" + Interlocked.Increment(ref requests);
    var reply = Answers.Suggest(body, (label, app) => MatchFor(a, label, app), id);
    Remember(a, "suggest", new JsonObject { ["request_id"] = id, ["app"] = (string?)body["app_hint"], ["label"] = (string?)body["label"] });
    return Results.Json(reply);
});

app.MapPost("/v1/advice", async (HttpContext c) =>
{
    var a = Me(c);
    var body = await Body(c);
    if ((string?)body["match_id"] is { Length: > 0 } matchId && !a.Matches.ContainsKey(matchId)) return Error(404, "not_found");
    var answer = Answers.Advice(body);
    if (answer.ContainsKey("error")) return Error(422, "nothing_readable");
    if (Spend(a, TalkCounts(a)) is { } refused) return refused;
    Remember(a, "advice", new JsonObject { ["question"] = (string?)body["question"], ["picture"] = body["image"] is not null });
    return Results.Json(answer);
});

app.MapPost("/v1/call/end", async (HttpContext c) =>
{
    var a = Me(c);
    var transcript = ((string?)(await Body(c))["transcript"] ?? "").Trim();
    if (transcript.Length == 0) return Error(422, "nothing_readable");
    if (Spend(a, TalkCounts(a)) is { } refused) return refused;
    Remember(a, "call", new JsonObject { ["lines"] = transcript.Split('\n').Length });
    return Results.Json(Answers.CallAdvice(transcript));
});

app.MapPost("/v1/used", async (HttpContext c) =>
{
    Remember(Me(c), "used", await Body(c));
    return Results.Json(new JsonObject { ["ok"] = true });
});

// ---- plans and paying: every page says nothing is charged, and nothing here makes an account paid

app.MapPost("/v1/billing/stripe/checkout", async (HttpContext c) =>
{
    var a = Me(c);
    var body = await Body(c);
    var plan = (string?)body["plan"];
    var interval = (string?)body["interval"];
    if (plan is not ("pro" or "max") || interval is not ("month" or "year")) return Error(400, "price_not_configured");
    if (a.Plan == plan) return Error(409, "already_subscribed", more: new JsonObject { ["store"] = a.BilledBy ?? "stripe", ["plan"] = a.Plan });
    return Results.Json(new JsonObject { ["url"] = $"{Here(c)}/checkout/{plan}-{interval}-{Ids.Token(4)}" });
});

app.MapPost("/v1/billing/stripe/pack-checkout", async (HttpContext c) =>
{
    var a = Me(c);
    var pack = (string?)(await Body(c))["pack"] ?? "";
    if (!packs.ContainsKey(pack)) return Error(400, "unknown_pack");
    if (a.Plan == "free") return Error(403, "members_only", "Added reads are for members.");
    return Results.Json(new JsonObject { ["url"] = $"{Here(c)}/checkout/{pack}-{Ids.Token(4)}" });
});

app.MapPost("/v1/billing/stripe/portal", (HttpContext c) =>
    Me(c).BilledBy == "stripe"
        ? Results.Json(new JsonObject { ["url"] = $"{Here(c)}/portal/{Ids.Token(4)}" })
        : Error(404, "no_portal"));

app.MapPost("/v1/billing/web/claim", async (HttpContext c) =>
{
    var a = Me(c);
    var code = ((string?)(await Body(c))["code"] ?? "").Trim().ToUpperInvariant();
    switch (store.Claim(code))
    {
        case null:
            return Error(400, "code_invalid", "That code isn't one Wing issued. Open the page you paid on again for a fresh one.");
        case "":
            return Error(409, "code_used", "That code was already used. Each purchase unlocks one Wing account.");
        case var plan:
            lock (store.Gate)
            {
                a.Plan = plan;
                a.BilledBy = "stripe";
                a.Interval = "month";
                a.ReadsUsed = 0;
            }
            return Results.Json(Billing(a));
    }
});

IResult Page(string title) => Results.Content(
    $"<!doctype html><title>{title}</title><h1>{title}</h1><p>This is the Wing server stand-in. Nothing is charged here, and no plan changes.</p>",
    "text/html");

app.MapGet("/checkout/{id}", (string id) => Page("Checkout: " + id.Split('-')[0]));
app.MapGet("/portal/{id}", (string id) => Page("Your plan"));

// ---- for tests only: the links a sign-in would send, and claim codes a purchase would print

app.MapGet("/test/links", () => Results.Json(new JsonObject { ["google"] = store.LastGoogleLink, ["email"] = store.LastEmailLink }));

app.MapPost("/test/claim-codes", async (HttpContext c) =>
{
    var plan = (string?)(await Body(c))["plan"];
    return plan is "pro" or "max" ? Results.Json(new JsonObject { ["code"] = store.NewClaim(plan) }) : Error(400, "unknown_plan");
});

app.Run();
