namespace Galsaria.Core;

/// <summary>
/// Keeps a rewrite's line breaks in the form the selection used.
/// </summary>
public static class LineEndings
{
    /// <summary>
    /// Gives a rewrite the same line endings as what was selected: CRLF when the selection
    /// had CRLF, LF when it had only LF, and the result as it came when the selection had
    /// no line break at all.
    /// </summary>
    public static string Like(string selection, string result)
    {
        if (selection.Contains("\r\n", StringComparison.Ordinal))
        {
            // CRLF is reduced to LF first, so breaks already in CRLF don't become CR CR LF.
            // "a\r\nb\nc" becomes "a\r\nb\r\nc".
            return Lf(result).Replace("\n", "\r\n", StringComparison.Ordinal);
        }

        // With no LF in the selection, the result keeps whatever breaks it has. A selection with
        // only lone CRs also lands here.
        if (!selection.Contains('\n'))
        {
            return result;
        }

        return Lf(result);
    }

    private static string Lf(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal);
}
