using System.Text.Json;

namespace Galsaria.Core;

/// <summary>
/// Telling a line copy apart from a selection.
/// </summary>
public static class LineCopy
{
    /// <summary>
    /// Clipboard formats an editor adds when it copies a whole line because nothing was
    /// selected.
    /// </summary>
    private static readonly string[] Markers =
    [
        "MSDEVLineSelect", // Visual Studio
        "VisualStudioEditorOperationsLineCutCopyClipboardTag" // Visual Studio
    ];

    public static bool IsLineCopy(IReadOnlyCollection<string> formats, string? vscodeEditorData)
    {
        // Format names are matched exactly, case included. Either a marker or the editor-data flag
        // is enough.
        return formats.Any(format => Markers.Contains(format, StringComparer.Ordinal))
               || IsFromEmptySelection(vscodeEditorData);
    }

    private static bool IsFromEmptySelection(string? vscodeEditorData)
    {
        if (string.IsNullOrEmpty(vscodeEditorData))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(vscodeEditorData);
            // Only a JSON true counts. A string "true", a non-object root or a missing flag all
            // mean a real selection.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("isFromEmptySelection", out var flag)
                   && flag.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            // Unparsable editor data is treated as a selection, not a line copy.
            return false;
        }
    }
}
