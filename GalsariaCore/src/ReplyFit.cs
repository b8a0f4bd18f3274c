namespace Galsaria.Core;

/// <summary>
/// Makes the model's reply drop straight into the selection it was asked about, instead of arriving
/// dressed differently from it.
///
/// Every corrected message replaces the selection, and a correction has to read like the sentence it
/// corrects. So the whitespace the selection had around it is restored, and wrappers the model put
/// around its answer -- a `&lt;text&gt;` tag pair, a markdown code fence, a pair of quote marks -- are
/// taken off, unless the selection itself was wrapped the same way.
/// </summary>
public static class ReplyFit
{
    /// <summary>The markdown code fence a reply may come wrapped in.</summary>
    private const string Fence = "```";

    /// <summary>
    /// A reply, fitted to take <paramref name="selection"/>'s place: the selection's own leading and
    /// trailing whitespace around the reply's core, and nothing else.
    ///
    /// The wrappers are taken off in order: the `&lt;text&gt;` tags, then a code fence, then each
    /// kind of quote mark. A wrapper the trimmed selection itself carries is left alone.
    /// </summary>
    public static string Fit(string reply, string selection)
    {
        // Wrappers are judged against the trimmed selection, so a selection like ` "hi" ` still
        // counts as quoted and its quote marks survive.
        var core = selection.Trim();
        // The reply is trimmed first, so a wrapper followed by a trailing newline still matches.
        var text = Unwrap(reply.Trim(), "<text>", "</text>", core);
        text = UnwrapFence(text, core);
        // Quote kinds are tried in list order. `"'x'"` loses the double quotes, then the single
        // ones.
        foreach (var (prefix, suffix) in Quotes)
            text = Unwrap(text, prefix, suffix, core);
        return Framed(text, selection);
    }

    /// <summary>`text` with the leading and trailing whitespace of `selection` around it.</summary>
    internal static string Framed(string text, string selection)
    {
        // Lead is what TrimStart removed and trail what TrimEnd removed. For "  hi\n" they are "
        // " and "\n".
        var lead = selection[..(selection.Length - selection.TrimStart().Length)];
        var trail = selection[selection.TrimEnd().Length..];
        return lead + text + trail;
    }

    /// <summary>
    /// `text` without `prefix` and `suffix` around it, trimmed -- unless it is too short to hold
    /// both, is not wrapped in them, or `core` is wrapped in them itself.
    /// </summary>
    private static string Unwrap(string text, string prefix, string suffix, string core)
    {
        // The length check guards a single `"`: it both starts and ends with the quote mark, but
        // slicing [1..^1] on it would be out of range.
        if (text.Length < prefix.Length + suffix.Length || !IsWrapped(text, prefix, suffix) || IsWrapped(core, prefix, suffix))
            return text;
        return text[prefix.Length..^suffix.Length].Trim();
    }

    private static bool IsWrapped(string text, string prefix, string suffix)
        => text.StartsWith(prefix, StringComparison.Ordinal) && text.EndsWith(suffix, StringComparison.Ordinal);

    /// <summary>
    /// The markdown fence the answer comes wrapped in, peeled -- with the whole first line, which
    /// holds the opening fence and any language name after it. A selection that opens with its own
    /// fence is left alone: stripping it would empty a code selection down to its own body.
    ///
    /// On a single line there is no first line to strip, and the reply is returned whole rather
    /// than emptied.
    /// </summary>
    private static string UnwrapFence(string text, string core)
    {
        if (!IsWrapped(text, Fence, Fence) || core.StartsWith(Fence, StringComparison.Ordinal))
            return text;
        var firstLine = text.IndexOf('\n');
        // A reply with no newline, such as "```x```", is kept whole.
        return firstLine < 0 ? text : text[(firstLine + 1)..^Fence.Length].Trim();
    }

    private static readonly (string Prefix, string Suffix)[] Quotes =
    [
        ("\"", "\""), ("“", "”"), ("«", "»"), ("'", "'"),
    ];
}
