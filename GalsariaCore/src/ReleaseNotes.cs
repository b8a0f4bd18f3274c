namespace Galsaria.Core;

using System.Net;
using System.Text.RegularExpressions;

/// <summary>
/// One piece of the small Markdown the release notes are written in, already with its inline marks
/// resolved to plain text: each line is a heading, a bullet or part of a paragraph.
/// </summary>
public abstract record NotesBlock(string Text) {
    public sealed record Heading(string Text) : NotesBlock(Text);
    public sealed record Bullet(string Text) : NotesBlock(Text);
    public sealed record Paragraph(string Text) : NotesBlock(Text);
}

/// <summary>
/// Reads the GitHub release feed's Markdown into the dialog's pieces. The dialog has no Markdown viewer
/// of its own, so without this the notes show raw: "## Fixes" and
/// "![Image](https://github.com/user-attachments/assets/...)" both shown character for character.
/// Blocks are kept rather than flattened to a string, so the dialog can still bold a heading and list
/// a bullet legibly.
/// </summary>
public static partial class ReleaseNotes {
    // ATX headings, capped at six the way CommonMark caps them; a "#" a release's own text uses
    // mid-sentence has no space straight after it, so it never opens a heading here. A closing run
    // of "#" counts only after a space, so "C#" keeps its mark.
    [GeneratedRegex(@"^\s{0,3}(#{1,6})\s+(.*?)(?:(?<=\s)#+)?\s*$")]
    private static partial Regex HeadingLine();

    // "-", "*" or "+", or an ordered "1." / "1)".
    [GeneratedRegex(@"^\s*(?:[-*+]|\d{1,9}[.)])\s+(.*)$")]
    private static partial Regex BulletLine();

    [GeneratedRegex(@"^\s*(```|~~~)")]
    private static partial Regex Fence();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex Tag();

    // An image resolves to its alt text and a link to its own text, so no URL reaches the page.
    [GeneratedRegex(@"!?\[([^\]]*)\]\([^)]*\)")]
    private static partial Regex Link();

    // Bold and code marks, dropped one mark at a time, which strips "**x**" and "``x``" both.
    // A bare "_" stays, since a release's own identifiers use it inside words.
    [GeneratedRegex(@"(\*\*|__|`)")]
    private static partial Regex Marks();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    public static IReadOnlyList<NotesBlock> Read(string markdown) {
        List<NotesBlock> blocks = [];
        List<string> paragraph = [];
        // A null feed reads as empty and yields no blocks. "\r\n" and a lone "\r" become "\n"
        // first, so no line keeps a stray carriage return.
        foreach (var line in (markdown ?? "").ReplaceLineEndings("\n").Split('\n')) {
            // A blank line or a fence line closes the paragraph; the fence lines themselves carry no words.
            if (string.IsNullOrWhiteSpace(line) || Fence().IsMatch(line)) Close(blocks, paragraph);
            else if (HeadingLine().Match(line) is { Success: true } heading)
                Shift(new NotesBlock.Heading(Plain(heading.Groups[2].Value)), blocks, paragraph);
            else if (BulletLine().Match(line) is { Success: true } bullet)
                Shift(new NotesBlock.Bullet(Plain(bullet.Groups[1].Value)), blocks, paragraph);
            else paragraph.Add(line);
        }
        // Flushes a paragraph that runs to the end with no blank line after it.
        Close(blocks, paragraph);
        return blocks;
    }

    static string Plain(string line) {
        // Tags are removed before entities are decoded, so an escaped "&lt;T&gt;" comes out as
        // "<T>" and is not removed as a tag.
        var text = Tag().Replace(line, "");
        text = Link().Replace(text, "$1");
        text = Marks().Replace(text, "");
        text = WebUtility.HtmlDecode(text);
        // Collapsing runs after decoding also turns a decoded "&nbsp;" into a plain space.
        return Spaces().Replace(text, " ").Trim();
    }

    // A paragraph's raw lines rejoin into one block, with its whitespace collapsed.
    static void Close(List<NotesBlock> blocks, List<string> paragraph) {
        if (paragraph.Count > 0) {
            // Lines join with a space so that words wrapped across lines stay apart. A paragraph
            // that strips to nothing, such as one holding only a tag, adds no block.
            var text = Plain(string.Join(' ', paragraph));
            if (text is { Length: > 0 }) blocks.Add(new NotesBlock.Paragraph(text));
        }
        paragraph.Clear();
    }

    // A line that resolved to nothing but its own mark closes the preceding block and contributes nothing.
    static void Shift(NotesBlock block, List<NotesBlock> blocks, List<string> paragraph) {
        Close(blocks, paragraph);
        if (block.Text.Length > 0) blocks.Add(block);
    }
}
