/*
 * Encodes a metrics batch as the JSON request body and parses such a body back, refusing anything
 * outside the exact expected shape. Encode writes the three version and platform strings and an
 * events array with one kind-tagged object per event. Parse turns the bytes into a JsonDocument,
 * Read checks the top-level fields and the event count, and ReadEvent checks each event; any
 * failure at any level makes the whole batch null. Fields, Text and Count demand exact property
 * sets, string values and bounded integers, while Name and Parse map enum members to camelCase
 * names and back.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galsaria.Core;

/// <summary>
/// The whole request body, validated as a whole: the platform has to be one the server stores, the
/// version strings have to be exactly the dotted decimal the server matches, and anything the
/// server's records can't hold is refused outright rather than trimmed into something that parses
/// as valid.
/// </summary>
public sealed record ClientMetricsBatch(
    string Platform,
    string AppVersion,
    string OsVersion,
    IReadOnlyList<ClientMetricEvent> Events)
{
    public const int MaxEvents = 20;

    static readonly string[] RewriteKinds = ["correct", "translate", "translateInto", "restyle"];

    public static string? AppVersionOf(string raw)
    {
        // A null raw is treated as empty and then fails the pattern; everything from the first '+'
        // on is cut, so "1.2.3-beta.1+abc" becomes "1.2.3-beta.1".
        var bare = (raw ?? "").Trim().Split('+')[0];
        // The \z anchor, unlike $, refuses a trailing newline, and the optional suffix allows only
        // lowercase letters, digits and dots; over 32 characters fails as well.
        return bare.Length <= 32 && Regex.IsMatch(bare, @"^[0-9]+\.[0-9]+\.[0-9]+(-[a-z0-9.]+)?\z")
            ? bare
            : null;
    }

    /// <summary>
    /// For parts [10, 0, 19045] this returns "10.0.19045"; an empty list, five or more parts, or
    /// any negative part gives null.
    /// </summary>
    public static string? OsVersionOf(IReadOnlyList<int> parts) =>
        parts.Count is >= 1 and <= 4 && parts.All(part => part >= 0)
            ? string.Join('.', parts)
            : null;

    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        // The writer sits in its own using block so it is disposed, and its output flushed into
        // the stream, before ToArray reads the bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("platform", Platform);
            writer.WriteString("appVersion", AppVersion);
            writer.WriteString("osVersion", OsVersion);
            writer.WriteStartArray("events");
            foreach (var item in Events)
            {
                writer.WriteStartObject();
                switch (item)
                {
                    case ClientMetricEvent.RewriteEnded rewrite:
                        writer.WriteString("kind", "rewrite");
                        writer.WriteString("rewriteKind", rewrite.Kind);
                        writer.WriteString("outcome", Name(rewrite.Outcome));
                        writer.WriteNumber("durationMs", rewrite.DurationMs);
                        break;
                    case ClientMetricEvent.HookStall stall:
                        writer.WriteString("kind", "hookStall");
                        writer.WriteNumber("count", stall.Count);
                        break;
                    case ClientMetricEvent.Updater update:
                        writer.WriteString("kind", "updater");
                        writer.WriteString("action", Name(update.Action));
                        writer.WriteString("outcome", Name(update.Outcome));
                        break;
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <param name="utf8">The request body.</param>
    public static ClientMetricsBatch? Parse(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // The span is copied to an array because JsonDocument parses from memory it can keep a
            // reference to, which a span cannot be.
            using var document = JsonDocument.Parse(utf8.ToArray());
            return Read(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static ClientMetricsBatch? Read(JsonElement body)
    {
        var fields = Fields(body, "platform", "appVersion", "osVersion", "events");
        // Comparing AppVersionOf's result with the input refuses any value that trimming or
        // stripping would change, such as " 1.2.3" or "1.2.3+x". The OS version is checked only by
        // length and pattern, so its numbers need not fit an int.
        if (fields is null
            || Text(fields, "platform") is not ("macos" or "windows")
            || Text(fields, "appVersion") is not { } appVersion || AppVersionOf(appVersion) != appVersion
            || Text(fields, "osVersion") is not { } osVersion
            || osVersion.Length > 32
            || !Regex.IsMatch(osVersion, @"^[0-9]+(\.[0-9]+){0,3}\z")
            || !fields.TryGetValue("events", out var raw) || raw.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var count = raw.GetArrayLength();
        // An empty array or one with 21 or more events is refused.
        if (count is < 1 or > MaxEvents)
        {
            return null;
        }

        var events = new List<ClientMetricEvent>();
        // One unreadable event rejects the whole batch rather than being skipped.
        foreach (var item in raw.EnumerateArray())
        {
            var metric = ReadEvent(item);
            if (metric is null)
            {
                return null;
            }
            events.Add(metric);
        }

        // The platform passed the check above, so it is a non-null string here.
        return new ClientMetricsBatch(Text(fields, "platform")!, appVersion, osVersion, events);
    }

    static ClientMetricEvent? ReadEvent(JsonElement item)
    {
        // A non-object item, or a missing or non-string kind, leaves kind null and lands in the
        // default case.
        var kind = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("kind", out var raw)
            && raw.ValueKind == JsonValueKind.String
            ? raw.GetString()
            : null;
        switch (kind)
        {
            // If the property set is not exactly these four, the when guard fails and the switch
            // falls through to default, returning null.
            case "rewrite" when Fields(item, "kind", "rewriteKind", "outcome", "durationMs") is { } rewrite:
                if (Text(rewrite, "rewriteKind") is not { } rewriteKind
                    || !RewriteKinds.Contains(rewriteKind)
                    || Parse<RewriteOutcome>(Text(rewrite, "outcome")) is not { } outcome
                    || Count(rewrite, "durationMs", 0, ClientMetricEvent.MaxDurationMs) is not { } duration)
                {
                    return null;
                }
                return new ClientMetricEvent.RewriteEnded(rewriteKind, outcome, duration);

            case "hookStall" when Fields(item, "kind", "count") is { } stall:
                // Send caps its accumulated stall count at this same MaxStalls.
                if (Count(stall, "count", 1, ClientMetricEvent.MaxStalls) is not { } number)
                {
                    return null;
                }
                return new ClientMetricEvent.HookStall(number);

            case "updater" when Fields(item, "kind", "action", "outcome") is { } update:
                if (Parse<UpdaterAction>(Text(update, "action")) is not { } action
                    || Parse<UpdaterOutcome>(Text(update, "outcome")) is not { } updaterOutcome)
                {
                    return null;
                }
                return new ClientMetricEvent.Updater(action, updaterOutcome);

            default:
                return null;
        }
    }

    /// <summary>
    /// Properties exactly, nothing repeated.
    /// </summary>
    static Dictionary<string, JsonElement>? Fields(JsonElement value, params string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var fields = new Dictionary<string, JsonElement>();
        foreach (var property in value.EnumerateObject())
        {
            // An unknown property name, or a name seen twice, makes TryAdd or the key check fail
            // and the object is refused.
            if (!keys.Contains(property.Name) || !fields.TryAdd(property.Name, property.Value))
            {
                return null;
            }
        }
        // A missing key leaves fewer entries than keys: for keys kind and count,
        // {"kind":"hookStall"} yields one entry against two and returns null.
        return fields.Count == keys.Length ? fields : null;
    }

    static string? Text(Dictionary<string, JsonElement> fields, string key) =>
        fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// An integer field is only ever a whole number within its bounds.
    /// </summary>
    static int? Count(Dictionary<string, JsonElement> fields, string key, int min, int max) =>
        fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number) && number >= min && number <= max
            ? number
            : null;

    /// <summary>
    /// A null name or one matching no member leaves FirstOrDefault at null; matching is
    /// case-sensitive, so a member FooBar answers only to "fooBar".
    /// </summary>
    static T? Parse<T>(string? name) where T : struct, Enum =>
        Enum.GetValues<T>().Where(value => Name(value) == name).Select(value => (T?)value).FirstOrDefault();

    /// <summary>The same camelCase the producers send, not the implementation's PascalCase.</summary>
    static string Name<T>(T value) where T : struct, Enum
    {
        var text = value.ToString();
        // Only the first character is lowered; an undefined enum value formats as digits, which
        // pass through unchanged.
        return char.ToLowerInvariant(text[0]) + text[1..];
    }
}
