using System.Text.Json;

namespace Galsaria.Core;

/// An HTTP reply reduced to what this service acts on: the status and the body the
/// account server answers with as <c>{ "code": … }</c>.
internal sealed class AuthReply
{
    public AuthReply(int status, byte[] body)
    {
        Status = status;
        // A body that isn't JSON becomes null instead of throwing, so the status is still usable.
        Body = TryParse(body);
    }

    public int Status { get; }

    public JsonElement? Body { get; }

    /// <summary>
    /// Null when there is no body, it isn't an object, or its "code" isn't a string.
    /// </summary>
    public string? Code =>
        Body?.StringAt("code");

    public AccountException Failure() =>
        new(new AccountError.Http(Status, Code));

    private static JsonElement? TryParse(byte[] bytes)
    {
        try
        {
            return JsonElement.Parse(bytes);
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed here; other exceptions still propagate.
            return null;
        }
    }
}

/// <summary>
/// Every reader yields null on a miss, so callers test once.
/// </summary>
internal static class JsonReading
{
    // Missing property or a non-string value is null — the shapes here are hostile
    // input, so a reading miss must never throw.
    public static string? StringAt(this JsonElement owner, string name) =>
        owner.ValueKind == JsonValueKind.Object
            && owner.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    /// A nested object member, or null.
    public static JsonElement? ObjectAt(this JsonElement owner, string name) =>
        owner.ValueKind == JsonValueKind.Object
            && owner.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Object
                ? value
                : null;

    // A level the server added later is a miss, not a crash.
    public static Access? AccessLevel(this JsonElement owner) =>
        StringAt(owner, "access") switch
        {
            "waitlist" => Access.Waitlist,
            "tester" => Access.Tester,
            "admin" => Access.Admin,
            "user" => Access.User,
            _ => null,
        };
}
