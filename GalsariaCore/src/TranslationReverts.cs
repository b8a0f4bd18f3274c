namespace Galsaria.Core;

using System.Collections.Generic;

/// <summary>
/// What Undo translating can put back: the text the user had in a field before each translation,
/// keyed by the translation's normalized text and kept for <see cref="Lifetime"/>.
/// When the same translation is recorded again from a different original, its entry keeps no original,
/// so asking about it reports that there is nothing to undo.
/// </summary>
public sealed class TranslationReverts {
    public static TimeSpan Lifetime { get; } = TimeSpan.FromSeconds(600);
    public static int Limit => 16;

    readonly List<Entry> _entries = [];

    public void Record(string translation, string original, TimeSpan now) {
        // Expiring first keeps a lapsed entry from marking a fresh recording of the same
        // translation as ambiguous.
        Expire(now);
        var key = Key(translation);
        var trimmed = original.Trim();
        var copy = Key(trimmed);
        // Nothing is kept for a blank translation or original, or when both normalize alike, since
        // undoing would change nothing.
        if (key.Length == 0 || trimmed.Length == 0 || key == copy) return;
        var prior = _entries.Find(entry => entry.Key == key);
        // Once an entry has lost its original, it stays without one until it expires.
        var kept = prior is not null && (prior.Original is null || Key(prior.Original) != copy) ? null : trimmed;
        // Removing and re-adding moves the entry to the end, so the front always holds the oldest;
        // with 17 entries the first is dropped.
        _entries.RemoveAll(entry => entry.Key == key);
        _entries.Add(new Entry(key, kept, now));
        if (_entries.Count > Limit) _entries.RemoveRange(0, _entries.Count - Limit);
    }

    // The captured original for a selection equal to a remembered translation, framed like the
    // selection, or null when there is nothing to undo.
    public string? Original(string selection, TimeSpan now) {
        Expire(now);
        var found = _entries.Find(entry => entry.Key == Key(selection))?.Original;
        return found is null ? null : ReplyFit.Framed(found, selection);
    }

    /// <summary>
    /// An entry recorded at 0s is gone from exactly 600s on.
    /// </summary>
    public void Expire(TimeSpan now) => _entries.RemoveAll(entry => now - entry.At >= Lifetime);

    static string Key(string text) => TextMatch.Normalized(text.Trim());

    sealed record Entry(string Key, string? Original, TimeSpan At);
}
