using System.Net.Http.Headers;
using System.Net.ServerSentEvents;
using System.Text;
using System.Text.Json.Serialization;

namespace Galsaria.Core;

/// <summary>
/// The rewrite over the wire into galsaria-server: a JSON request, answered either as one JSON body
/// (a refusal) or as server-sent events (<c>delta</c>, then <c>done</c>) carrying the rewrite.
/// Every refusal is the server's envelope, surfaced as a typed <see cref="ModelError"/>.
/// </summary>
public sealed class GalsariaServerModel : ITextModel
{
    /// <summary>
    /// The server's rewrites: <c>correct</c>, <c>translate</c> (with its pair), <c>translateInto</c>
    /// (with its target), or <c>restyle</c> (with its preset).
    /// </summary>
    private sealed record Body(Kind Rewrite, string Text)
    {
        public static Body Of(Rewrite rewrite, string selection) => new(
            rewrite switch
            {
                Rewrite.Correct _ => new Kind("correct"),
                Rewrite.Translate t => new Kind(
                    "translate", Primary: t.Primary.Code, Secondary: t.Secondary.Code),
                Rewrite.TranslateInto i => new Kind("translateInto", Target: i.Target.Code),
                Rewrite.Restyle r => new Kind("restyle", Style: StyleName(r.Style)),
                _ => throw new ArgumentOutOfRangeException(nameof(rewrite)),
            },
            selection);

        private static string StyleName(RewriteStyle style) => style switch
        {
            RewriteStyle.Professional => "professional",
            RewriteStyle.Concise => "concise",
            RewriteStyle.Clearer => "clearer",
            RewriteStyle.Email => "email",
            _ => throw new ArgumentOutOfRangeException(nameof(style)),
        };
    }

    /// <summary>
    /// Null fields are left out of the JSON, so a correct rewrite carries only its kind.
    /// </summary>
    private sealed record Kind(
        [property: JsonPropertyName("kind")] string Name,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Primary = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Secondary = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Target = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Style = null);

    private sealed record Delta(string Text);

    /// <summary>
    /// Every field is optional, and a done without counts or timings yields nulls in the reply.
    /// </summary>
    private sealed record Done(
        int? InputTokens = null,
        int? OutputTokens = null,
        int? UpstreamFirstByteMs = null,
        int? UpstreamMs = null);

    private sealed record Failure(string Code);

    private sealed record ErrorBody(ErrorDetail? Error = null);

    private sealed record ErrorDetail(string? Code = null);

    /// <summary>How soon after a request the pre-warm's own probe merits another.</summary>
    private static readonly TimeSpan WarmWindow = TimeSpan.FromSeconds(30);

    private readonly ServerConnection _connection;
    private readonly Func<CancellationToken, Task<string>> _bearer;
    private readonly Action? _discardAccessToken;
    private readonly Action? _warmAccount;
    private readonly TimeProvider _clock;

    /// <summary>When the previous request or pre-warm was made, as a timestamp of the clock.</summary>
    private long? _lastRequest;

    /// <summary>Guards <c>_lastRequest</c>.</summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// <paramref name="discardAccessToken"/>, when given, discards the account's access token: a request refused
    /// <c>401</c> against a bearer that read as still fresh proves only that the account's clock and the server's
    /// disagree — and the server's word on the account beats its own clock — so the token is discarded, the bearer
    /// re-read, and the request gets one more try before the refusal surfaces. <c>null</c> turns the retry off.
    /// </summary>
    public GalsariaServerModel(
        Uri baseUrl,
        HttpMessageHandler transport,
        Func<CancellationToken, Task<string>> bearer,
        IReadOnlyList<string> preferredLanguages,
        TimeProvider clock,
        Action? discardAccessToken = null,
        Action? warmAccount = null)
    {
        _connection = new ServerConnection(baseUrl, transport, preferredLanguages, clock);
        _bearer = bearer;
        _clock = clock;
        _discardAccessToken = discardAccessToken;
        _warmAccount = warmAccount;
    }

    /// <summary>
    /// Warms the connection to the server with a health probe and, when given, the account — unless a request or
    /// pre-warm was made within <see cref="WarmWindow"/>.
    /// </summary>
    public void Prewarm()
    {
        using (_gate.EnterScope())
        {
            var now = _clock.GetTimestamp();
            if (_lastRequest is { } last && _clock.GetElapsedTime(last, now) < WarmWindow)
                return;
            // The stamp is set inside the lock, before the probe starts, so two Prewarm calls
            // racing within the window launch only one probe.
            _lastRequest = now;
        }
        // The probe is not awaited, and its failures are swallowed in AskForHealth.
        _ = Task.Run(AskForHealth);
        _warmAccount?.Invoke();
    }

    /// <summary>
    /// Sends the rewrite with a freshly read bearer. A <c>401</c> discards the token and the request is tried once
    /// more; if that too is refused, the token is discarded again and the caller is signed out.
    /// </summary>
    public async Task<ModelReply> Reply(Rewrite rewrite, string selection, CancellationToken ct)
    {
        // A real request also stamps the window, so a Prewarm made within 30 seconds of it sends
        // no probe.
        using (_gate.EnterScope())
            _lastRequest = _clock.GetTimestamp();
        // The body is built once and sent again unchanged on the retry.
        Body body = Body.Of(rewrite, selection);
        var bearer = await Bearer(ct).ConfigureAwait(false);
        var reply = await Ask(body, bearer, ct).ConfigureAwait(false);
        if (reply is not null)
            return reply;
        // Never null here: Ask returns null only when a discard action was given, so reaching this
        // line proves one exists.
        _discardAccessToken!();
        bearer = await Bearer(ct).ConfigureAwait(false);
        var retried = await Ask(body, bearer, ct).ConfigureAwait(false);
        if (retried is not null)
            return retried;
        // The token is discarded again, so the next bearer read must not reuse the token the
        // server refused twice.
        _discardAccessToken!();
        throw new ModelException(new ModelError.SignedOut());
    }

    /// <summary>
    /// <c>HEAD /v1/health</c>: the wire's cheapest request, sent only to warm the connection.
    /// Fire-and-forget: a failed ping just means the rewrite pays a cold connect.
    /// </summary>
    private async Task AskForHealth()
    {
        try
        {
            var request = _connection.Request(HttpMethod.Head, "v1/health", bearer: null, body: null);
            // Only the status is taken, and the response body is left unread.
            await _connection.Send(request, static (status, _, _) => Task.FromResult(status)).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TimeoutException or ObjectDisposedException) { }
    }

    /// <summary>
    /// The bearer, with its own refusals dressed as the rewrite's: the account's <c>signedOut</c> and its HTTP
    /// refusals reach the keyboard as the rewrite's own errors. A value that is not a bearer is refused.
    /// </summary>
    private async Task<string> Bearer(CancellationToken ct)
    {
        string bearer;
        try
        {
            // WaitAsync lets cancellation end the wait even if the bearer delegate does not watch
            // the token itself.
            bearer = await _bearer(ct).WaitAsync(ct).ConfigureAwait(false);
        }
        catch (AccountException e) when (e.Error is AccountError.SignedOut)
        {
            throw new ModelException(new ModelError.SignedOut());
        }
        catch (AccountException e) when (e.Error is AccountError.Http spent)
        {
            throw new ModelException(Refusal(spent.Status, spent.Code));
        }
        // A malformed bearer is refused before any request goes out.
        if (!ServerConnection.IsBearer(bearer))
            throw new ModelException(new ModelError.Refused());
        return bearer;
    }

    /// <summary>
    /// One attempt through the guarded fetch. <c>null</c> is the one refusal the caller retries — a <c>401</c> the
    /// server's word outranks its clock on — and only where there is a token to discard; every other refusal, and
    /// the <c>401</c> there is none for, throws.
    /// </summary>
    private Task<ModelReply?> Ask(Body body, string bearer, CancellationToken ct)
    {
        var request = _connection.Request(HttpMethod.Post, "v1/rewrite", bearer, body);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        return _connection.Send<ModelReply?>(request, async (status, stream, stop) =>
        {
            if (status == 200)
                return await ReadReply(stream, stop).ConfigureAwait(false);
            // Only a 401 is retried, and only when there is a token to discard. Without one, the
            // 401 falls through and its body is read, so Refusal maps it to Refused.
            if (status is 401 && _discardAccessToken is not null)
                return null;
            var data = await ServerConnection.ReadAll(stream, stop).ConfigureAwait(false);
            var error = ServerConnection.Parse<ErrorBody>(data);
            throw new ModelException(Refusal(status, error?.Error?.Code));
        }, ct);
    }

    /// <summary>
    /// <c>delta</c> events carry slices of the rewrite; <c>done</c> ends it with the reply's token counts and the
    /// service's own timings, and <c>error</c> surfaces the refusal the server worded.
    /// </summary>
    private static async Task<ModelReply> ReadReply(Stream stream, CancellationToken ct)
    {
        var text = new StringBuilder();
        // Events other than delta, done and error are skipped. Deltas are joined in arrival order.
        await foreach (var item in SseParser.Create(stream).EnumerateAsync(ct).ConfigureAwait(false))
        {
            // The event data arrives as a string, and Parse takes bytes, so it is encoded back to
            // UTF-8.
            var payload = Encoding.UTF8.GetBytes(item.Data);
            switch (item.EventType)
            {
                case "delta":
                    text.Append(Event<Delta>(payload).Text);
                    break;
                // done ends the read, and anything the stream sends after it is never consumed.
                case "done":
                    var done = Event<Done>(payload);
                    return new ModelReply(
                        text.ToString(), done.InputTokens, done.OutputTokens,
                        done.UpstreamFirstByteMs, done.UpstreamMs);
                case "error":
                    // An error code not named here reads as Upstream.
                    throw new ModelException(Event<Failure>(payload).Code switch
                    {
                        "truncated" => new ModelError.Truncated(),
                        "empty" => new ModelError.EmptyReply(),
                        _ => new ModelError.Upstream(),
                    });
            }
        }
        // A stream that closes without done or error counts as an upstream failure, even if deltas
        // arrived, so partial text is never returned.
        throw new ModelException(new ModelError.Upstream());
    }

    /// <summary>
    /// A payload that parses to null is treated as an upstream failure rather than passed on.
    /// </summary>
    private static T Event<T>(byte[] data) where T : class =>
        ServerConnection.Parse<T>(data) ?? throw new ModelException(new ModelError.Upstream());

    /// <summary>The envelope's code decides; a body without one is read by its status alone.</summary>
    private static ModelError Refusal(int status, string? code) => code switch
    {
        "unauthorized" => new ModelError.Refused(),
        null when status is 401 => new ModelError.Refused(),
        "waitlisted" => new ModelError.Waitlisted(),
        "too_long" => new ModelError.TooLong(),
        null when status is 413 => new ModelError.TooLong(),
        "rate_limited" or "RATE_LIMITED" => new ModelError.RateLimited(),
        null when status is 429 => new ModelError.RateLimited(),
        "upstream" => new ModelError.Upstream(),
        _ => new ModelError.Http(status, code),
    };
}
