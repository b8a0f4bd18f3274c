using System;

namespace Galsaria.Core;

public sealed class NullOperationalLog : IOperationalLog
{
    public static readonly NullOperationalLog Instance = new();

    private NullOperationalLog() { }

    public void Write(LogLevel level, string category, string name, params ReadOnlySpan<LogField> fields) { }
}

/// <summary>One structured field. Exactly one of the three values is meaningful.</summary>
public readonly record struct LogField
{
    /// <summary>
    /// Private so that only Of builds a field, and each Of sets one value. default(LogField) still
    /// exists, with Name and every value null.
    /// </summary>
    private LogField(string name, string? text, long? number, bool? flag)
    {
        Name = name;
        Text = text;
        Number = number;
        Flag = flag;
    }

    public string Name { get; }

    public string? Text { get; }

    public long? Number { get; }

    public bool? Flag { get; }

    /// <summary>A name and a <i>controlled vocabulary</i>. Never free text.</summary>
    public static LogField Of(string name, string text) => new(name, text, null, null);

    /// <summary>
    /// A null number leaves all three values null.
    /// </summary>
    public static LogField Of(string name, long? number) => new(name, null, number, null);

    public static LogField Of(string name, bool flag) => new(name, null, null, flag);
}

/// <summary>Shaping of values a log record may carry, and may not.</summary>
public static class LogSafe
{
    private const int LongestName = 64;

    /// <summary>The file a path names, and only that file.</summary>
    /// <remarks>
    /// Null when nothing is left after the last separator, or when what is left
    /// is longer than <see cref="LongestName"/>.
    /// </remarks>
    public static string? FileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        // Both separators count on every OS. With neither present, cut is -1 and the whole string
        // is the name. C:\logs\ leaves nothing after the cut, so it gives null.
        var cut = path.LastIndexOfAny(['\\', '/']);
        var name = path[(cut + 1)..];

        // An over-long name is dropped, not truncated.
        return name.Length is > 0 and <= LongestName ? name : null;
    }

    /// <summary>The type name and HRESULT of a failure - which pinpoints a failing call site - but never the message,
    /// which can carry a path or a URL.</summary>
    public static LogField[] Error(Exception error) =>
    [
        LogField.Of("error", error.GetType().Name),
        LogField.Of("hresult", "0x" + error.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)),
    ];
}
