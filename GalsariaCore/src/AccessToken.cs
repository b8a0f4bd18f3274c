using System.Buffers.Text;
using System.Text.Json;

namespace Galsaria.Core;

/// <summary>A JWT access token: the raw string, its expiry instant, and the access level read from its payload.</summary>
sealed class AccessToken
{
    public AccessToken(string value)
    {
        Value = value;
        string[] parts = value.Split('.');
        // Without exactly three dot-separated parts, only the raw value is kept.
        if (parts.Length != 3)
        {
            return;
        }
        try
        {
            var payload = JsonElement.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("exp", out var exp) &&
                exp.ValueKind == JsonValueKind.Number)
            {
                // Unix seconds: exp 1000 at now 995.5 s gives SecondsLeft 4.5.
                ExpiresAt = exp.GetDouble();
            }
            Access = JsonReading.AccessLevel(payload);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
        }
    }

    /// <summary>The raw JWT string, as passed to the header.</summary>
    public string Value { get; }
    /// <summary>
    /// Negative infinity unless a numeric exp is read, so SecondsLeft is then always negative and
    /// the token counts as expired.
    /// </summary>
    public double ExpiresAt { get; } = double.NegativeInfinity;
    /// <summary>The access level read from the payload, or <c>null</c> if unknown.</summary>
    public Access? Access { get; }

    /// <summary>Seconds until the token expires (negative once it already has).</summary>
    public double SecondsLeft(DateTimeOffset now) => ExpiresAt - now.ToUnixTimeMilliseconds() / 1000.0;
}
