/*
 * Runs a one-shot HTTP listener on an OS-chosen loopback port to receive an OIDC authorization
 * redirect. Start binds the port and returns the redirect URI. WaitForCallback then accepts
 * connections in the background and serves each one independently. The first GET to /callback
 * whose state matches and whose code is non-empty completes a shared TaskCompletionSource with the
 * full callback URI. Start must be called before WaitForCallback, and Dispose cancels any wait and
 * closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galsaria.Core;

/// <summary>Small loopback PKCE callback listener for desktop OIDC/PKCE flows.</summary>
public sealed class LoopbackSignIn : IDisposable
{
    private const string Path = "/callback";
    /// <summary>
    /// Per-connection limit for reading the request head and writing the reply; a slow client is
    /// dropped once it passes.
    /// </summary>
    private static readonly TimeSpan RequestTime = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Largest request head accepted; if the blank-line terminator does not arrive within 64 KiB,
    /// the connection is dropped without a reply.
    /// </summary>
    private const int LongestHead = 64 * 1024;
    private readonly TcpListener _listener;
    /// <summary>
    /// Cancelled by Dispose so that a wait in progress and its accept loop stop.
    /// </summary>
    private readonly CancellationTokenSource _disposed = new();
    /// <summary>
    /// Page body sent only with a 200 reply; every other status gets an empty body.
    /// </summary>
    private string _page;

    public LoopbackSignIn(string page = "") =>
        (_listener, _page) = (new TcpListener(IPAddress.Loopback, 0), page);

    public (int Port, string RedirectUri) Start()
    {
        // On Windows, keeps other sockets from binding the same port while this one listens.
        if (OperatingSystem.IsWindows())
            _listener.ExclusiveAddressUse = true;
        _listener.Start();
        // Port 0 at construction lets the OS pick the port, which is read back here after Start.
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        return (port, RedirectUri(port));
    }

    public async Task<Uri> WaitForCallback(string state, TimeSpan timeout, CancellationToken ct)
    {
        // Resolved by whichever Serve call first accepts a valid callback; TrySetResult ignores
        // any later valid callbacks.
        var callback = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (var limited = new CancellationTokenSource(timeout))
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
            [limited.Token, _disposed.Token, ct]))
        {
            var token = linked.Token;
            var accepting = Accept(state, callback, token);
            Exception? failed = null;
            Uri? landed = null;
            try
            {
                // Errors are captured rather than thrown, so the accept loop is stopped and
                // awaited before the caller sees the outcome.
                landed = await callback.Task.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (limited.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Only expiry of the timeout source, without caller cancellation, becomes a
                // TimeoutException; a Dispose during the wait surfaces as
                // OperationCanceledException.
                failed = new TimeoutException("no callback came");
            }
            catch (Exception error)
            {
                failed = error;
            }

            await linked.CancelAsync().ConfigureAwait(false);
            // Accept leaves its loop on cancellation, so this await ends; the Serve tasks it
            // started are not awaited.
            await accepting.ConfigureAwait(false);
            if (failed != null) throw failed;
            return landed!;
        }
    }

    public void Dispose()
    {
        // Cancelling before disposing lets waiters observe cancellation; the accept loop may also
        // end through ObjectDisposedException.
        _disposed.Cancel();
        _listener.Dispose();
    }

    private static string RedirectUri(int port) => $"http://127.0.0.1:{port}{Path}";

    private async Task Accept(string state, TaskCompletionSource<Uri> callback, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A SocketException from one accept is swallowed and the loop tries again.
                var client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                // Not awaited, so one slow client cannot block the next accept.
                _ = Serve(client, state, callback, ct);
            }
            catch (SocketException) { }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException) { break; }
        }
    }

    private async Task Serve(
        TcpClient client,
        string state,
        TaskCompletionSource<Uri> callback,
        CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The token fires on either the wait's cancellation or this connection's own time limit.
        stop.CancelAfter(RequestTime);
        Uri? landed = null;
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = await ReadHead(stream, stop.Token).ConfigureAwait(false);
                // Null means the peer closed or the head exceeded LongestHead; no response is
                // written.
                if (head == null) return;
                var (status, uri) = Judge(head, state);
                // Stored before writing, so the finally block still completes the callback if
                // sending the reply fails.
                landed = uri;
                await stream.WriteAsync(Response(status), stop.Token).ConfigureAwait(false);
                // Half-closes after the reply so the browser sees the end of the response.
                client.Client.Shutdown(SocketShutdown.Send);
            }
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException
            or ObjectDisposedException)
        {
            return;
        }
        finally
        {
            // landed is non-null only for a 200 verdict.
            if (landed != null) callback.TrySetResult(landed);
        }
    }

    private static async Task<string?> ReadHead(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[LongestHead];
        int length = 0;
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false);
            if (read == 0) return null;
            length += read;
            // Scans the whole filled prefix each pass, so a terminator split across reads is still
            // found; any bytes past it stay in the returned string.
            if (buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8) >= 0)
                return Encoding.Latin1.GetString(buffer, 0, length);
        }
        return null;
    }

    private (HttpStatusCode, Uri?) Judge(string head, string state)
    {
        // ReadHead only returns heads containing CRLFCRLF, so a CR always exists; "GET
        // /callback?code=x&state=s HTTP/1.1" splits into three words.
        var start = head[..head.IndexOf('\r')].Split(' ');
        string target;
        if (start is { Length: 3 } && start[0] == "GET") target = start[1];
        else return (HttpStatusCode.MethodNotAllowed, null);
        var parts = target.Split('?', 2);
        if (parts[0] != Path) return (HttpStatusCode.NotFound, null);
        var query = System.Web.HttpUtility.ParseQueryString(parts.ElementAtOrDefault(1) ?? "");
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        return query["state"] == state && !string.IsNullOrEmpty(query["code"])
            && Uri.TryCreate(RedirectUri(port) + "?" + parts[1], UriKind.Absolute, out var uri)
            ? (HttpStatusCode.OK, uri)
            : (HttpStatusCode.BadRequest, null);
    }

    private byte[] Response(HttpStatusCode status)
    {
        // The reason phrase is the enum name, e.g. "BadRequest"; Content-Length counts the UTF-8
        // bytes of the body.
        var body = Encoding.UTF8.GetBytes(status == HttpStatusCode.OK ? _page : "");
        var head = $"HTTP/1.1 {(int)status} {status}\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n" +
            "Connection: close\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(head);
        return [.. bytes, .. body];
    }
}
