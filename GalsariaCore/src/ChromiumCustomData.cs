using System.Buffers.Binary;
using System.Text;

namespace Galsaria.Core;

/// What Chromium puts beside the text it copies: custom data, in its own
/// format, that the clipboard keeps and other programs ignore.
public static class ChromiumCustomData
{
    public const string FormatName =
        "Chromium Web Custom MIME Data Format";

    /// The map on the clipboard, or an empty map on any failure.
    /// Little-endian; every field four-byte aligned, each string's length
    /// a whole number of UTF-16 characters.
    public static IReadOnlyDictionary<string, string> Parse(byte[] data)
    {
        var entries = new Dictionary<string, string>();
        if (data.Length < 4)
            return entries;
        var size = BinaryPrimitives.ReadUInt32LittleEndian(data);
        // Checked before the cast: size is at most Length − 4, so (int)size fits and the span
        // stays inside data.
        if (size > data.Length - 4)
            return entries;
        var payload = data.AsSpan(4, (int)size);
        int at = 0;
        if (!TryCount(payload, ref at, out var count))
            return entries;
        for (uint step = 0; step < count; step++)
        {
            if (!TryString(payload, ref at, out var name)
             || !TryString(payload, ref at, out var value))
                return new Dictionary<string, string>();
            // A repeated name keeps the last value.
            entries[name] = value;
        }
        return entries;
    }

    private static bool TryCount(ReadOnlySpan<byte> payload,
        ref int at, out uint count)
    {
        count = 0;
        if (payload.Length - at < 4)
            return false;
        count = BinaryPrimitives.ReadUInt32LittleEndian(payload[at..]);
        at += 4;
        return true;
    }

    private static bool TryString(ReadOnlySpan<byte> payload,
        ref int at, out string text)
    {
        text = "";
        if (!TryCount(payload, ref at, out var units))
            return false;
        // Example: 3 units take 6 bytes and pad to 8; long math keeps a huge count from
        // overflowing int.
        long take = units * 2L;
        long pad = (take + 3) / 4 * 4;
        if (pad > payload.Length - at)
            return false;
        text = Encoding.Unicode.GetString(payload.Slice(at, (int)take));
        at += (int)pad;
        return true;
    }
}
