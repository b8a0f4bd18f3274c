namespace Galsaria.Core;

using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

public sealed class Account
{
    private const double RefreshMarginSeconds = 60;

    /// <summary>
    /// A cached bearer is worth saving only while it is still this far from expiring, so Warm reads far enough ahead for a slow network.
    /// </summary>
    private const double WarmMarginSeconds = 120;

    private readonly ServerConnection _connection;

    private readonly ICredentialStore _store;

    private readonly TimeProvider _clock;

    private readonly Lock _gate = new();

    private AccountState _state = new AccountState.SignedOut();

    private AccountState _told = new AccountState.SignedOut();

    private readonly Lock _telling = new();

    private TokenKey _key;

    private string? _session;

    private bool _endedInThisRun = false;

    private bool _credentialsLeftInStore = false;

    private AccessToken? _cached = null;

    private Refresh? _refresh = null;

    private Action<AccountState>? _listener = null;

    private Access? _lastAccess = null;

    private int _claimInstalls = 0;

    private int _lastSignIn = 0;

    private int _signInFloor = 0;

    public Account(Uri baseUrl, ICredentialStore store, HttpMessageHandler transport, IReadOnlyList<string> preferredLanguages, TimeProvider clock)
    {
        _connection = new ServerConnection(baseUrl, transport, preferredLanguages, clock);
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// Who the user is right now, as far as it is known without the network.
    /// </summary>
    public AccountState State { get { lock (_gate) { return _state; } } }

    /// <summary>
    /// True when signing out could not delete the credentials in the OS store; the caller must tell the user they are still there.
    /// </summary>
    public bool CredentialsLeftInStore
    {
        get { lock (_gate) { return _credentialsLeftInStore; } }
    }

    public void OnStateChange(Action<AccountState> handler)
    {
        lock (_gate) { _listener = handler; }
    }

    /// <summary>
    /// Work out who the user is. Never throws, and never gives up on its own: a failed reply is not proof of a sign-out, so the caller may retry at any time.
    /// </summary>
    public async Task Restore()
    {
        try
        {
            await Read().ConfigureAwait(false);
        }
        finally
        {
            Tell();
        }
    }

    private async Task Read()
    {
        string session;
        int generation;
        int installs;

        lock (_gate)
        {
            string? stored = CurrentSession();

            if (stored is null)
            {
                _state = new AccountState.SignedOut();
                return;
            }

            (session, generation, installs) = (stored, _key.Generation, _claimInstalls);

            if (_state is AccountState.SignedOut)
            {
                _state = new AccountState.SignedIn(Email: null, Access: _lastAccess);
            }
        }

        Tell();

        AuthReply? reply = null;

        try
        {
            // No answer leaves reply null, which keeps the user signed in. Only a 401 or a null
            // session body ends the session.
            reply = await Send(HttpMethod.Get, "api/auth/get-session", session).ConfigureAwait(false);
        }
        catch (Exception error) when (IsNoAnswer(error)) { }

        lock (_gate)
        {
            // The session changed while the request was out, so this reply describes an account
            // that is no longer current.
            if (generation != _key.Generation)
            {
                return;
            }

            switch (reply?.Status)
            {
                case 401:
                case 200 when reply.Body is { ValueKind: JsonValueKind.Null }:
                    EndSession();
                    return;
                case 200 when UserIn(reply) is { } user:
                    ShowUser(user, installsBefore: installs);
                    return;
            }

            if (_state is AccountState.SignedOut)
            {
                _state = new AccountState.SignedIn(Email: null, Access: _lastAccess);
            }
        }
    }

    /// <summary>
    /// Open the page that signs the user in, with fresh one-time numbers.
    /// </summary>
    public SignInAttempt BeginSignIn(string redirectUri)
    {
        // 24 random bytes encode to 32 base64url characters, and base64url output needs no
        // escaping, so only the redirect address is escaped in the query.
        string state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
        string verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // The server gets only the SHA-256 of the verifier. The verifier itself travels once, in
        // the token exchange.
        string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string page = _connection.Address("login").AbsoluteUri;
        string begin = $"{page}?state={state}&code_challenge={challenge}&redirect_uri={Uri.EscapeDataString(redirectUri)}";

        return new SignInAttempt(Url: new Uri(begin), State: state, CodeVerifier: verifier, RedirectUri: redirectUri);
    }

    /// <summary>
    /// Finish in-progress sign-in attempt by installing a new session.
    /// </summary>
    public async Task CompleteSignIn(SignInAttempt attempt, Uri callback)
    {
        string code = CodeIn(callback, attempt);
        int signIn;

        // Numbered before the exchange, so a sign-out or a newer sign-in that happens while it is
        // in flight can refuse this one when it returns.
        lock (_gate) { signIn = ++_lastSignIn; }

        var exchanged = await Send(
            HttpMethod.Post, "api/auth/electron/token",
            body: new Dictionary<string, string?>
            {
                ["token"] = code,
                ["state"] = attempt.State,
                ["code_verifier"] = attempt.CodeVerifier,
            }).ConfigureAwait(false);

        if (exchanged is { Status: 400 or 404 })
        {
            throw new AccountException(new AccountError.ExchangeRefused(exchanged.Code));
        }

        string? session = exchanged is { Status: 200, Body: { } body } ? JsonReading.StringAt(body, "token") : null;

        if (session is null || !ServerConnection.IsBearer(session))
        {
            throw exchanged.Failure();
        }

        lock (_gate)
        {
            // A sign-out sets the floor to the last number handed out, and a finished sign-in
            // raises it to its own number. Either way, an older or overtaken attempt fails here
            // and never replaces the newer outcome.
            if (signIn <= _signInFloor)
            {
                throw new AccountException(new AccountError.SignedOut());
            }

            // Writing to the store comes first, so if the write throws, none of the in-memory
            // state has changed.
            _store.Write(session);

            _signInFloor = signIn;

            StartGeneration();

            _endedInThisRun = false;
            _credentialsLeftInStore = false;
            _session = session;

            _state = new AccountState.SignedIn(
                Email: exchanged.Body is { } b && JsonReading.ObjectAt(b, "user") is { } u
                    ? JsonReading.StringAt(u, "email")
                    : null,
                Access: null);
        }

        Tell();

        // The exchange may not carry the access level, so the session is read again to fill it in.
        await Restore().ConfigureAwait(false);
    }

    /// <summary>
    /// Forget the user locally first, since a sign-out that silently failed would leave them stuck in a state they cannot see.
    /// </summary>
    public async Task SignOut()
    {
        string? stored;

        lock (_gate)
        {
            stored = CurrentSession();
            // Refuses every sign-in exchange started before this point, including ones that finish
            // later.
            _signInFloor = _lastSignIn;
            EndSession();
        }

        Tell();

        // With no session there is nothing to end on the server. Failures other than no answer
        // still throw, but only after the local sign-out is done.
        if (stored is null) return;

        try
        {
            await Send(HttpMethod.Post, "api/auth/sign-out", bearer: stored, body: new Dictionary<string, string>()).ConfigureAwait(false);
        }
        catch (Exception error) when (IsNoAnswer(error)) { }
    }

    /// <summary>
    /// A bearer that is valid right now, refreshing the cached one only inside the safety margin.
    /// </summary>
    public Task<string> AccessToken() => AccessToken(RefreshMarginSeconds);
    private async Task<string> AccessToken(double marginSeconds)
    {
        while (true)
        {
            Refresh refresh;

            lock (_gate)
            {
                var token = _cached;

                // A waitlisted token is never served from the cache, so each call asks the server
                // again.
                if (token is { Access: not Access.Waitlist } &&
                    token.SecondsLeft(_clock.GetUtcNow()) > marginSeconds)
                {
                    return token.Value;
                }

                // Concurrent callers share one refresh, so only one token request is out at a time
                // for each key.
                refresh = _refresh ??= StartRefresh();
            }

            try
            {
                var token = await refresh.Result.ConfigureAwait(false);

                // A refresh overtaken by a new generation or revision is discarded, and the loop
                // starts over under the current key.
                if (IsCurrent(refresh))
                {
                    return token.Value;
                }
            }
            catch (Exception) when (!IsCurrent(refresh)) { } // A newer attempt took this one over; follow it.

            if (State is AccountState.SignedOut)
            {
                throw new AccountException(new AccountError.SignedOut());
            }
        }
    }

    /// <summary>
    /// Warm the access token, if the account level can have it, without making the caller wait for the reply.
    /// </summary>
    public Task Warm()
    {
        lock (_gate)
        {
            if (_state is not AccountState.SignedIn signedIn)
            {
                return Task.CompletedTask;
            }

            if (_cached is { } cached)
            {
                // Nothing to warm when the level cannot have a token or the cached one is still
                // well inside its lifetime.
                if (cached.Access is Access.Waitlist || cached.SecondsLeft(_clock.GetUtcNow()) > WarmMarginSeconds)
                {
                    return Task.CompletedTask;
                }
            }
            else if (signedIn.Access is Access.Waitlist)
            {
                return Task.CompletedTask;
            }
        }

        return Task.Run(WarmAsync);
    }

    private async Task WarmAsync()
    {
        try
        {
            await AccessToken(WarmMarginSeconds).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Forget the cached bearer after the backend rejected it, so the next call refreshes instead of reusing a dead token.
    /// </summary>
    public void DiscardAccessToken()
    {
        lock (_gate) { _cached = null; }
    }

    private static string CodeIn(Uri callback, SignInAttempt attempt)
    {
        // The callback must match the redirect address exactly, up to the path, before its query
        // is trusted.
        if (!callback.IsAbsoluteUri || callback.GetLeftPart(UriPartial.Path) != attempt.RedirectUri)
        {
            throw new AccountException(new AccountError.CallbackRefused());
        }

        var query = HttpUtility.ParseQueryString(callback.Query);

        if (query["state"] != attempt.State)
        {
            throw new AccountException(new AccountError.StateMismatch());
        }

        // An empty or missing code is refused the same way as a wrong address.
        return query["code"] is [_, ..] code ? code : throw new AccountException(new AccountError.CallbackRefused());
    }

    /// <summary>
    /// Hand the reader only transitions they have not yet seen, one thread at a time and in the order they happened, even when two attempts finish out of order.
    /// </summary>
    private void Tell()
    {
        // The outer lock keeps handler calls one at a time and in order. The handler runs outside
        // _gate, so it does not hold up other callers.
        lock (_telling)
        {
            Action<AccountState>? handler;
            AccountState state;

            lock (_gate)
            {
                // States are compared by value, so an equal state is never reported twice.
                if (_state == _told)
                {
                    return;
                }

                (_told, state, handler) = (_state, _state, _listener);
            }

            handler?.Invoke(state);
        }
    }

    private bool IsCurrent(Refresh refresh) { lock (_gate) { return refresh.Key == _key; } }

    private Refresh StartRefresh()
    {
        string session = CurrentSession() ?? throw new AccountException(new AccountError.SignedOut());
        var key = _key;
        return new Refresh(key, Task.Run(() => Fetch(key, session)));
    }

    private async Task<AccessToken> Fetch(TokenKey key, string session)
    {
        AccessToken? token = null;
        bool refused = false;

        try
        {
            var exchanged = await Send(HttpMethod.Get, "api/auth/token", bearer: session).ConfigureAwait(false);
            refused = exchanged.Status == 401;

            if (refused)
            {
                throw new AccountException(new AccountError.SignedOut());
            }

            string? bearer = exchanged is { Status: 200, Body: { } body } ? JsonReading.StringAt(body, "token") : null;

            if (bearer is null || !ServerConnection.IsBearer(bearer))
            {
                throw exchanged.Failure();
            }

            token = new AccessToken(bearer);
            return token;
        }
        finally
        {
            lock (_gate)
            {
                // Only a refresh under the current key may touch shared state. A result for an old
                // key is returned to its waiter but never cached.
                if (key == _key)
                {
                    _refresh = null;
                    if (token is not null)
                    {
                        Install(token);
                    }
                    else if (refused)
                    {
                        // Only a 401 signs the user out. Other failures keep the session and leave
                        // the next call free to retry.
                        EndSession();
                    }
                }
            }

            Tell();
        }
    }

    private void Install(AccessToken token)
    {
        _cached = token;

        if (_state is AccountState.SignedIn signedIn && token.Access is { } level && level != signedIn.Access)
        {
            ++_claimInstalls;
            _state = signedIn with { Access = level };
        }
    }

    private void ShowUser((string? Email, Access? Access) user, int installsBefore)
    {
        // A changed access level bumps the revision, which voids the cached token and any refresh
        // in flight.
        if (user.Access != _lastAccess)
        {
            _cached = null;
            _refresh = null;
            _key = _key with { Revision = _key.Revision + 1 };
        }

        _lastAccess = user.Access;

        // If a token was installed during the request, its level is newer than the session reply
        // and is kept.
        Access? access = installsBefore == _claimInstalls
            ? user.Access
            : (_state as AccountState.SignedIn)?.Access ?? user.Access;

        _state = new AccountState.SignedIn(Email: user.Email, Access: access);
    }

    /// <summary>
    /// The stored session, loaded once the first time it is needed.
    /// </summary>
    private string? CurrentSession()
    {
        if (_session is not null)
        {
            return _session;
        }

        // Once ended in this run, the store is never read again. Any earlier failed clear is
        // retried instead.
        if (_endedInThisRun)
        {
            if (_credentialsLeftInStore)
            {
                ClearStore();
            }

            return null;
        }

        try
        {
            string? stored = _store.Read();
            // A stored value that is not a bearer is treated as no session, and so is a read that
            // throws.
            _session = stored is not null && ServerConnection.IsBearer(stored) ? stored : null;
        }
        catch (Exception) { }

        return _session;
    }

    /// <summary>
    /// Mark the passing of one account instance completely; any work in flight for the previous instance is complete garbage if it finishes after this point.
    /// </summary>
    private void StartGeneration()
    {
        // Refreshes started before this carry the old key, so IsCurrent and Fetch drop them.
        _key = _key with { Generation = _key.Generation + 1 };
        _cached = null;
        _refresh = null;
        _lastAccess = null;
    }

    /// <summary>
    /// Forget the session.
    /// </summary>
    private void EndSession()
    {
        StartGeneration();
        _session = null;
        _endedInThisRun = true;
        ClearStore();
        _state = new AccountState.SignedOut();
    }

    private void ClearStore()
    {
        try
        {
            _store.Clear();
            _credentialsLeftInStore = false;
        }
        catch (Exception)
        {
            _credentialsLeftInStore = true;
        }
    }

    private Task<AuthReply> Send(HttpMethod method, string path, string? bearer = null, object? body = null)
        => _connection.Send(
            _connection.Request(method, path, bearer, body),
            async (status, stream, stop) => new AuthReply(status, await ServerConnection.ReadAll(stream, stop).ConfigureAwait(false)),
            default);

    /// <summary>
    /// Cancellation counts as no answer too, so it never reads as a sign-out.
    /// </summary>
    private static bool IsNoAnswer(Exception error) =>
        error is HttpRequestException or IOException or TimeoutException or OperationCanceledException;

    private static (string? Email, Access? Access)? UserIn(AuthReply reply) =>
        reply.Body is { } body && JsonReading.ObjectAt(body, "user") is { } user
            ? (Email: JsonReading.StringAt(user, "email"), Access: JsonReading.AccessLevel(user))
            : null;

    private readonly record struct TokenKey(int Generation, int Revision);

    private sealed record Refresh(TokenKey Key, Task<AccessToken> Result);
}
