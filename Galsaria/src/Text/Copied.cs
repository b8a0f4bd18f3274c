namespace Galsaria.Text;

/// <summary>
/// Sequence is the clipboard sequence after the copy. Text is null when none was read.
/// </summary>
internal sealed record Copied(string? Text, IReadOnlyCollection<string> Formats, string? VsCodeEditorData, uint Sequence);
