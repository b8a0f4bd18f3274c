namespace Galsaria.Core;

/// Whether a read of the clipboard counts as a paste.
public static class PasteRead
{
    /// A read by the target always counts; a read through no window counts
    /// only when it was sent and the reader is Chromium; nothing else does.
    public static bool Counts(
        PasteReader reader, bool isSent, bool isChromium)
        => reader switch
        {
            PasteReader.Target   => true,
            PasteReader.NoWindow => isSent && isChromium,
            _                    => false,
        };

    /// Chromium's window class names begin with "Chrome_WidgetWin_".
    public static bool IsChromium(string windowClass)
        => windowClass.StartsWith(ChromiumClass, StringComparison.Ordinal);

    /// <summary>
    /// Matched as a prefix with ordinal comparison, so any suffix passes and case must match
    /// exactly; an empty class name never counts.
    /// </summary>
    private const string ChromiumClass = "Chrome_WidgetWin_";
}
