using System.Net.Http.Headers;

namespace Galsaria.Core;

/// <summary>
/// Batches client events and sends them to the server: at once when a batch fills, otherwise
/// after a quiet interval.
///
/// Failures are dropped rather than queued for later.
/// </summary>
public sealed class ClientMetrics : IClientMetrics, IDisposable
{
    /// <summary>How long a queue that hasn't filled a batch waits before it goes out.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Once more than this many events are queued, the oldest are discarded.
    /// </summary>
    public const int Capacity = 50;
    /// <summary>
    /// Reaching this many queued events sends at once instead of waiting out Interval.
    /// </summary>
    public const int BatchSize = 10;

    /// <summary>
    /// Applies to each post. It is measured on the injected clock, so a fake TimeProvider drives it
    /// too.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    readonly ServerConnection _connection;
    readonly Func<CancellationToken, Task<string?>> _bearer;
    readonly TimeProvider _clock;
    readonly string _appVersion;
    readonly string _osVersion;
    readonly Lock _gate = new();
    readonly Queue<ClientMetricEvent> _queue = new();
    ITimer? _timer;
    Task? _sending;
    /// <summary>
    /// Only touched through Interlocked, since RecordHookStall changes it outside the lock.
    /// </summary>
    int _stalls;
    bool _disposed;

    /// <param name="appVersion">Build metadata after '+' is stripped; anything else the server's
    /// decoder would reject makes this return null.</param>
    /// <param name="osVersion">One to four non-negative version numbers.</param>
    public static ClientMetrics? Create(
        Uri baseUrl,
        HttpMessageHandler transport,
        Func<CancellationToken, Task<string?>> bearer,
        IReadOnlyList<string> preferredLanguages,
        TimeProvider clock,
        string appVersion,
        IReadOnlyList<int> osVersion)
    {
        // Versions the server would refuse give no recorder at all, rather than one whose every
        // batch fails.
        if (ClientMetricsBatch.AppVersionOf(appVersion) is not { } bare
            || ClientMetricsBatch.OsVersionOf(osVersion) is not { } digits)
        {
            return null;
        }
        return new ClientMetrics(baseUrl, transport, bearer, preferredLanguages, clock, bare, digits);
    }

    /// <summary>The bearer supplier for a signed-in account; null otherwise or on failure.</summary>
    public static Func<CancellationToken, Task<string?>> BearerOf(Account account) =>
        async cancellation =>
        {
            // Checked on every call, so signing out stops the next send.
            if (account.State is not AccountState.SignedIn)
            {
                return null;
            }
            try
            {
                // WaitAsync abandons the wait on cancellation, but the token request itself keeps
                // running.
                return await account.AccessToken().WaitAsync(cancellation).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any failure reads as signed out, which makes Send drop the queue.
                return null;
            }
        };

    private ClientMetrics(
        Uri baseUrl,
        HttpMessageHandler transport,
        Func<CancellationToken, Task<string?>> bearer,
        IReadOnlyList<string> preferredLanguages,
        TimeProvider clock,
        string appVersion,
        string osVersion)
    {
        _connection = new ServerConnection(baseUrl, transport, preferredLanguages, clock);
        _bearer = bearer;
        _clock = clock;
        _appVersion = appVersion;
        _osVersion = osVersion;
    }

    public void Record(ClientMetricEvent metric)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            Enqueue(metric);
            if (_queue.Count >= BatchSize)
            {
                StartSending();
            }
            else
            {
                Arm();
            }
        }
    }

    /// <summary>
    /// Counts a stalled hook without taking the lock on the caller's thread. The next send reports
    /// the count as one event and zeroes it.
    /// </summary>
    public void RecordHookStall()
    {
        Interlocked.Increment(ref _stalls);
        // The increment is lock-free so the caller's thread never waits on _gate. Arming happens
        // on a pool thread instead.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_gate)
            {
                Arm();
            }
        });
    }

    /// <summary>Sends whatever has accumulated now, waiting for it; for shutdown and tests.</summary>
    public async Task Flush()
    {
        Task? sending;
        lock (_gate)
        {
            // The timer is cancelled first so it can't start a send while Flush is waiting.
            _timer?.Dispose();
            _timer = null;
            sending = _sending;
        }
        // A send in flight must finish first, because StartSending does nothing while _sending is
        // set.
        if (sending is not null)
        {
            await sending.ConfigureAwait(false);
        }
        lock (_gate)
        {
            // Then a fresh send starts for whatever arrived meanwhile, stalls included. Send loops
            // until the queue is empty.
            StartSending();
            sending = _sending;
        }
        if (sending is not null)
        {
            await sending.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // From here on Record and Arm do nothing. A send already running still finishes.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    void Enqueue(ClientMetricEvent metric)
    {
        _queue.Enqueue(metric);
        // Drops the oldest first, so the 51st event pushes out the first.
        while (_queue.Count > Capacity)
        {
            _queue.Dequeue();
        }
    }

    void Arm()
    {
        // At most one timer, and none while sending, because Send keeps looping until it finds the
        // queue empty.
        if (_disposed || _timer is not null || _sending is not null)
        {
            return;
        }
        // One-shot: the infinite period means it fires once, and its own callback clears it.
        _timer = _clock.CreateTimer(_ =>
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
                StartSending();
            }
        }, null, Interval, System.Threading.Timeout.InfiniteTimeSpan);
    }

    void StartSending()
    {
        // && binds tighter, so nothing starts if a send is running or there are neither events nor
        // stalls.
        if (_sending is not null || _queue.Count == 0 && Volatile.Read(ref _stalls) == 0)
        {
            return;
        }
        _timer?.Dispose();
        _timer = null;
        // Send takes _gate itself, so its first step waits until this caller releases the lock, by
        // which time _sending is set.
        _sending = Task.Run(Send);
    }

    async Task Send()
    {
        while (true)
        {
            string? bearer;
            ClientMetricEvent[] batch;
            lock (_gate)
            {
                // All stalls since the last send become one event, capped at the 10,000 ReadEvent
                // accepts, so 12,345 stalls report as 10,000. Enqueuing it can evict the oldest
                // event.
                var stalls = Interlocked.Exchange(ref _stalls, 0);
                if (stalls > 0)
                {
                    Enqueue(new ClientMetricEvent.HookStall(Math.Min(stalls, ClientMetricEvent.MaxStalls)));
                }
                if (_queue.Count == 0)
                {
                    // Cleared under the same lock as the empty check, so a later Record sees no
                    // send in flight and arms or starts one.
                    _sending = null;
                    break;
                }
            }

            try
            {
                // Fetched outside the lock because it awaits. It is fetched again for each batch.
                bearer = await _bearer(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                bearer = null;
            }

            lock (_gate)
            {
                // Without a usable bearer the queue and the stall count are dropped.
                if (bearer is null || !ServerConnection.IsBearer(bearer))
                {
                    _queue.Clear();
                    Interlocked.Exchange(ref _stalls, 0);
                    _sending = null;
                    break;
                }
                // These events are removed before posting, so a failed post loses them for good.
                batch = _queue.Take(ClientMetricsBatch.MaxEvents).ToArray();
                foreach (var _ in batch)
                {
                    _queue.Dequeue();
                }
            }

            await Post(new ClientMetricsBatch("windows", _appVersion, _osVersion, batch), bearer).ConfigureAwait(false);
        }
    }

    async Task Post(ClientMetricsBatch batch, string bearer)
    {
        try
        {
            using var late = new CancellationTokenSource(Timeout, _clock);
            var request = _connection.Request(HttpMethod.Post, "v1/metrics", bearer);
            request.Content = new ByteArrayContent(batch.Encode());
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // The status is not examined, so a refused batch is dropped like a failed one.
            await _connection.Send(request, (status, _, _) => Task.FromResult(status), late.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Dropped: no queue to survive into, and no caller to hear about it.
        }
    }
}
