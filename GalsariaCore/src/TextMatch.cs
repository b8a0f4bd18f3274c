using System.Buffers;
using System.Text;

namespace Galsaria.Core;

/// <summary>
/// Whether the selection still holds what was asked about, before its replacement is written back.
///
/// The check runs again at reply time, because the selection may have changed while the client
/// was thinking: a reply that no longer matches must not overwrite what the user has been typing
/// in the meantime.
///
/// Comparing the two exactly is too strict: text that comes back from a round trip through an
/// application may have had its line endings or its Unicode composition changed. Those are folded
/// away here, and nothing else: case and quote marks are compared as they are.
/// </summary>
public static class TextMatch
{
    /// <summary>True when `a` and `b` are the same text, modulo the differences above.</summary>
    public static bool Same(string a, string b) => Normalized(a) == Normalized(b);

    /// <summary>
    /// `text` in the one shape it is compared in -- line endings unified to `\n`, and well-formed
    /// UTF-16 in NFC -- or with only its line endings unified where it is ill-formed UTF-16 (see
    /// <see cref="IsWellFormed"/>).
    /// </summary>
    internal static string Normalized(string text)
    {
        // "\r\n" is replaced before lone '\r', otherwise "a\r\nb" would become "a\n\nb" instead of
        // "a\nb".
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Normalize throws on unpaired surrogates, so ill-formed text is compared with only its
        // line endings unified.
        return IsWellFormed(normalized) ? normalized.Normalize(NormalizationForm.FormC) : normalized;
    }

    /// <summary>
    /// Whether every surrogate in `text` has its partner -- the whole of well-formed UTF-16, and
    /// the only condition under which normalising has a single answer.
    /// </summary>
    private static bool IsWellFormed(System.ReadOnlySpan<char> text)
    {
        while (!text.IsEmpty)
        {
            // An unpaired surrogate does not decode as Done. A valid step consumes one char, or
            // two for a surrogate pair.
            if (System.Text.Rune.DecodeFromUtf16(text, out _, out int consumed) != OperationStatus.Done)
                return false;
            text = text[consumed..];
        }
        return true;
    }
}
