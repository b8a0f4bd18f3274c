using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galsaria.Core;

/// <summary>
/// The wire to galsaria-server that the model, the account and the metrics share: requests built
/// against one base address with the bearer and the user's languages, and replies handed to the
/// caller's reader as a status and a stream, within a time limit kept on the given clock.
/// </summary>
internal sealed partial class ServerConnection
{
    /// <summary>How long one request may take, from sending to the end of its reading.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    /// <summary>Camel case both ways; nulls are left out only where a record says so.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Uri _baseUrl;
    private readonly HttpClient _client;
    private readonly string _languages;
    private readonly TimeProvider _clock;

    public ServerConnection(Uri baseUrl, HttpMessageHandler transport, IReadOnlyList<string> preferredLanguages, TimeProvider clock)
    {
        // A base without its closing slash would lose its last segment to every relative path.
        _baseUrl = baseUrl.AbsoluteUri.EndsWith('/') ? baseUrl : new Uri(baseUrl.AbsoluteUri + "/");
        // The transport is shared with the other connections, so this client never disposes it.
        // The limit is kept on the clock below instead of the client's own timer.
        _client = new HttpClient(transport, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        _languages = AcceptLanguage.Header(preferredLanguages);
        _clock = clock;
    }

    /// <summary>The absolute address of <paramref name="path"/>, relative to the base address.</summary>
    public Uri Address(string path) => new(_baseUrl, path);

    public HttpRequestMessage Request(HttpMethod method, string path, string? bearer, object? body = null)
    {
        var request = new HttpRequestMessage(method, Address(path));
        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.TryAddWithoutValidation("Accept-Language", _languages);
        if (body is not null)
        {
            // The runtime type is written, so a private record's own properties go out.
            request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        return request;
    }

    /// <summary>
    /// Sends the request and hands its status and body stream to <paramref name="read"/> once the
    /// headers are in. A request that outlives <see cref="Limit"/> ends as a
    /// <see cref="TimeoutException"/>; the caller's own cancellation stays a cancellation.
    /// </summary>
    public async Task<T> Send<T>(HttpRequestMessage request, Func<int, Stream, CancellationToken, Task<T>> read, CancellationToken ct = default)
    {
        using var late = new CancellationTokenSource(Limit, _clock);
        using var either = CancellationTokenSource.CreateLinkedTokenSource(ct, late.Token);
        try
        {
            using (request)
            using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, either.Token).ConfigureAwait(false))
            {
                await using var stream = await response.Content.ReadAsStreamAsync(either.Token).ConfigureAwait(false);
                return await read((int)response.StatusCode, stream, either.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (late.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new TimeoutException("the server took longer than " + Limit);
        }
    }

    /// <summary>A token68 value (RFC 7235): letters, digits and <c>-._~+/</c>, then <c>=</c> padding.</summary>
    public static bool IsBearer(string value) => Token68().IsMatch(value);

    public static async Task<byte[]> ReadAll(Stream stream, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <summary>The body read as camel-case JSON, or null when it is not JSON of that shape.</summary>
    public static T? Parse<T>(byte[] data) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(data, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"\A[A-Za-z0-9\-._~+/]+=*\z")]
    private static partial Regex Token68();
}
