using System.Net;
using System.Text;
using Microsoft.Extensions.Time.Testing;

namespace Galsaria.Core.Tests;

/// <summary>The server's side of the wire: answers each request through <see cref="Answer"/> and keeps what it was sent.</summary>
sealed class FakeServer : HttpMessageHandler
{
    public readonly List<(HttpMethod Method, string Path, string? Bearer, string Body)> Requests = [];

    public Func<HttpRequestMessage, string, Task<HttpResponseMessage>> Answer { get; set; } =
        (_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));

    public IEnumerable<string> Paths => Requests.Select(request => request.Path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests)
            Requests.Add((request.Method, request.RequestUri!.AbsolutePath.TrimStart('/'), request.Headers.Authorization?.Parameter, body));
        return await Answer(request, body).WaitAsync(ct);
    }

    public static HttpResponseMessage Json(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>A rewrite streamed as one delta event per piece, then done.</summary>
    public static HttpResponseMessage Stream(params string[] pieces)
    {
        var events = new StringBuilder();
        foreach (var piece in pieces)
            events.Append("event: delta\ndata: ").Append(System.Text.Json.JsonSerializer.Serialize(new { text = piece })).Append("\n\n");
        events.Append("event: done\ndata: {\"inputTokens\":4,\"outputTokens\":3}\n\n");
        return new(HttpStatusCode.OK) { Content = new StringContent(events.ToString(), Encoding.UTF8, "text/event-stream") };
    }

    /// <summary>A JWT whose payload holds exp and access; the signature is not read by the client.</summary>
    public static string Jwt(DateTimeOffset expires, string access)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"none\"}") + "." + Part($"{{\"exp\":{expires.ToUnixTimeSeconds()},\"access\":\"{access}\"}}") + ".c2ln";
    }
}

sealed class FakeClipboard : ISelectionClipboard
{
    public string? Selection { get; set; }
    public PasteOutcome Outcome { get; set; } = PasteOutcome.Pasted;
    public readonly List<string> Pasted = [];
    public readonly List<string> Written = [];

    public Task<string?> CopySelection() => Task.FromResult(Selection);

    public Task<PasteOutcome> PasteOverSelection(string result, string? selection)
    {
        Pasted.Add(result);
        if (Outcome == PasteOutcome.Pasted) Selection = result;
        return Task.FromResult(Outcome);
    }

    public Task Write(string text)
    {
        Written.Add(text);
        return Task.CompletedTask;
    }
}

/// <summary>Every face the chips showed, in order, with "Dismissed" for a chip that was let go.</summary>
sealed class FakeChips : IChipHost, IChip
{
    public readonly List<string> Faces = [];
    public readonly TaskCompletionSource<Action> StopOffered = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public IChip Show(ChipState state, Rect? anchor) { Add(Name(state)); return this; }
    public void Finish(ChipState state) => Add(Name(state));
    public void Dismiss() => Add("Dismissed");
    public void OfferStop(Action onStop) => StopOffered.TrySetResult(onStop);
    public void WithdrawStop() { }

    public string Last { get { lock (Faces) return Faces[^1]; } }

    void Add(string face) { lock (Faces) Faces.Add(face); }

    static string Name(ChipState state) => state is ChipState.Failed failed ? "Failed:" + failed.WordsKey : state.GetType().Name;
}

sealed class FakeForeground : IForegroundProbe
{
    public string Executable { get; set; } = "notepad.exe";
    public bool IsOwn { get; set; }

    public (nint Window, nint ProcessId, string Executable, bool IsOwn, Rect? Anchor) Current() =>
        (42, 7, Executable, IsOwn, new Rect(10, 10, 100, 20));
}

/// <summary>The foreground window as Windows would report it; a plain windowed editor unless changed.</summary>
sealed class FakeProbe : ITargetProbe
{
    public static readonly PixelBox Screen = new(0, 0, 1920, 1080);

    public WindowFacts Facts { get; set; } = new(NotificationState.AcceptsNotifications, new PixelBox(100, 100, 900, 700),
        Screen, Screen, true, Screen, true, "Notepad", "notepad.exe");

    public Task<FocusFacts?> Answer { get; set; } = Task.FromResult<FocusFacts?>(new FocusFacts(FocusRule.Edit, true, false));

    public WindowFacts Window() => Facts;
    public Task<FocusFacts?> Focus() => Answer;
}

/// <summary>The core as the program joins it: JobQueue over GalsariaServerModel, Preferences and TargetGate, with fakes only for Windows and the server.</summary>
sealed class Rig : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("galsaria").FullName;
    public readonly FakeServer Server = new();
    public readonly FakeClipboard Clipboard = new();
    public readonly FakeChips Chips = new();
    public readonly FakeForeground Foreground = new();
    public readonly FakeProbe Probe = new();
    public readonly Preferences Preferences;
    public readonly JobQueue Queue;

    public Rig()
    {
        Preferences = Preferences.Load(Path.Combine(Folder, "preferences.json"), ["en-US"]);
        var model = new GalsariaServerModel(Base, Server, _ => Task.FromResult("access-token"), ["en-US"], TimeProvider.System);
        Queue = new JobQueue(model, Preferences, Clipboard, Chips, Foreground, new TargetGate(Probe, TimeProvider.System), TimeProvider.System);
    }

    public static readonly Uri Base = new("http://galsaria.test/");

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
