// A stand-in for the Galsaria server, so the program can be run where the real server can't be had.
// It answers the calls the core makes (health, rewrite, metrics, the browser sign-in and the session
// calls) from what the program sends, and keeps everything in memory until it stops.
// Its rewrite is a plain rule computed from the text -- tidy spaces and capitals for a correction, a
// mark such as "[fr] " for a translation or "[concise] " for a style -- and not a language model.
//
// dotnet run --project stubs/GalsariaServer -- --urls http://127.0.0.1:5180 [--access user|tester|admin|waitlist]

using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.ServerSentEvents;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Galsaria.Core;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
// Requests are not logged one by one; the stand-in's own lines and the start-up lines stay.
builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
var app = builder.Build();

// The level every sign-in is granted; waitlist lets the program's waitlist paths run.
var access = app.Configuration["access"] ?? "user";
if (access is not ("user" or "tester" or "admin" or "waitlist"))
    throw new ArgumentException("--access must be user, tester, admin or waitlist");
const string Email = "someone@example.com";
// Longer texts are refused as too_long.
const int LongestText = 10_000;
var tokenLife = TimeSpan.FromMinutes(15);
var signingKey = RandomNumberGenerator.GetBytes(32);

// One-time sign-in codes, live sessions, and the access tokens handed out for them.
var codes = new ConcurrentDictionary<string, (string State, string Challenge)>();
var sessions = new ConcurrentDictionary<string, bool>();
var tokens = new ConcurrentDictionary<string, (string Session, DateTimeOffset Expires)>();
var metricEvents = 0;

app.MapMethods("v1/health", ["HEAD"], () => Results.Ok());

app.MapPost("v1/rewrite", IResult (HttpRequest request, RewriteBody body) =>
{
    if (!HoldsToken(request))
        return Refuse(401, "unauthorized");
    if (access == "waitlist")
        return Refuse(403, "waitlisted");
    var text = body.Text ?? "";
    if (text.Length > LongestText)
        return Refuse(413, "too_long");
    var core = text.Trim();
    string? result = body.Rewrite?.Kind switch
    {
        "correct" => Tidy(core),
        "translate" => Marked(body.Rewrite.Secondary, core),
        "translateInto" => Marked(body.Rewrite.Target, core),
        "restyle" => Marked(body.Rewrite.Style, core),
        _ => null,
    };
    if (result is null)
        return Refuse(400, "bad_request");
    return TypedResults.ServerSentEvents(Events(text, result));
});

app.MapPost("v1/metrics", async (HttpRequest request) =>
{
    if (!HoldsToken(request))
        return Refuse(401, "unauthorized");
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    if (ClientMetricsBatch.Parse(buffer.ToArray()) is not { } batch)
        return Refuse(400, "bad_request");
    var total = Interlocked.Add(ref metricEvents, batch.Events.Count);
    app.Logger.LogInformation("metrics: {Count} events from {Platform} {AppVersion}, {Total} in all",
        batch.Events.Count, batch.Platform, batch.AppVersion, total);
    return Results.Accepted();
});

// The sign-in page: no form, the user counts as signed in at once and goes back with a one-time code.
app.MapGet("login", (string? state, string? code_challenge, string? redirect_uri) =>
{
    if (state is null || code_challenge is null || redirect_uri is null)
        return Results.BadRequest();
    var code = Fresh();
    codes[code] = (state, code_challenge);
    return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri,
        new Dictionary<string, string?> { ["state"] = state, ["code"] = code }));
});

app.MapPost("api/auth/electron/token", (Dictionary<string, string?> body) =>
{
    if (body.GetValueOrDefault("token") is not { } code || !codes.TryRemove(code, out var grant))
        return Results.Json(new { code = "invalid_code" }, statusCode: 400);
    if (body.GetValueOrDefault("state") != grant.State)
        return Results.Json(new { code = "state_mismatch" }, statusCode: 400);
    var verifier = body.GetValueOrDefault("code_verifier") ?? "";
    if (Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge)
        return Results.Json(new { code = "invalid_verifier" }, statusCode: 400);
    var session = Fresh();
    sessions[session] = true;
    return Results.Json(new { token = session, user = User() });
});

app.MapGet("api/auth/get-session", (HttpRequest request) =>
    Session(request) is null ? Results.Unauthorized() : Results.Json(new { user = User() }));

app.MapGet("api/auth/token", (HttpRequest request) =>
{
    if (Session(request) is not { } session)
        return Results.Unauthorized();
    var expires = DateTimeOffset.UtcNow + tokenLife;
    var token = Jwt(new { sub = Email, access, exp = expires.ToUnixTimeSeconds() });
    tokens[token] = (session, expires);
    return Results.Json(new { token });
});

app.MapPost("api/auth/sign-out", (HttpRequest request) =>
{
    if (Session(request) is { } session)
        sessions.TryRemove(session, out _);
    return Results.Json(new { success = true });
});

app.Run();

object User() => new { email = Email, access };

string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : null;

string? Session(HttpRequest request) =>
    Bearer(request) is { } session && sessions.ContainsKey(session) ? session : null;

// A token counts while it is unexpired and the session it was handed out for is still live.
bool HoldsToken(HttpRequest request) =>
    Bearer(request) is { } bearer && tokens.TryGetValue(bearer, out var token)
        && token.Expires > DateTimeOffset.UtcNow && sessions.ContainsKey(token.Session);

// An HS256 JWT, built by hand.
string Jwt(object payload)
{
    var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
    var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
    var signature = HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(head + "." + body));
    return head + "." + body + "." + Base64Url.EncodeToString(signature);
}

static string Fresh() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

static IResult Refuse(int status, string code) => Results.Json(new { error = new { code } }, statusCode: status);

// The correction: one space between words, none before punctuation and one after a comma before a
// word, a capital to open each sentence
// and line, and a full stop to end the text.
static string Tidy(string text)
{
    var tidy = Regex.Replace(text, @"[ \t]+", " ");
    tidy = Regex.Replace(tidy, @" ?(\r?\n) ?", "$1");
    tidy = Regex.Replace(tidy, @" (?=[,.;:!?])", "");
    tidy = Regex.Replace(tidy, @"(?<=[,;:])(?=\p{L})", " ");
    tidy = Regex.Replace(tidy, @"(?<=^|[.!?] |\n)\p{Ll}", match => match.Value.ToUpperInvariant());
    return tidy.Length > 0 && char.IsLetterOrDigit(tidy[^1]) ? tidy + "." : tidy;
}

static string Marked(string? mark, string text) => text.Length == 0 ? "" : $"[{mark}] {text}";

static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

// The rewrite in up to four delta events, a moment apart, then done with the token counts; an empty
// rewrite is the error event "empty".
static async IAsyncEnumerable<SseItem<object>> Events(string text, string result)
{
    if (result.Length == 0)
    {
        yield return new SseItem<object>(new { code = "empty" }, "error");
        yield break;
    }
    var words = Regex.Matches(result, @"\s*\S+").Select(match => match.Value).ToArray();
    foreach (var piece in words.Chunk((words.Length + 3) / 4))
    {
        await Task.Delay(50);
        yield return new SseItem<object>(new { text = string.Concat(piece) }, "delta");
    }
    yield return new SseItem<object>(new { inputTokens = Words(text), outputTokens = Words(result) }, "done");
}

record RewriteBody(RewriteKind? Rewrite, string? Text);

record RewriteKind(string? Kind, string? Primary, string? Secondary, string? Target, string? Style);
