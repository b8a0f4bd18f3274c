/*
 * Each log event becomes one JSON line in a bounded queue, and a single background task appends
 * the lines to galsaria.log in the given directory. When 512 lines are waiting unwritten, a new
 * line pushes out the oldest. The file is rolled before a line would take it past the byte limit,
 * keeping at most five files. Flush stops new lines and waits for the queue to drain, and lines
 * written after it are not kept.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Galsaria.Core;

/// <summary>Durable JSONL sink keeping the newest material, bounded by lines and bytes.</summary>
public sealed class RollingFileLog : IOperationalLog, IDisposable
{
    public const string FileName = "galsaria.log";
    public const long MaxFileBytes = 2L * 1024 * 1024;
    public const int MaxFiles = 5;
    const int Capacity = 512;
    readonly string _directory;
    readonly TimeProvider _clock;
    readonly long _maxFileBytes;
    readonly Channel<string> _lines = Channel.CreateBounded<string>(new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    readonly Task _writer;
    FileStream? _file;

    public RollingFileLog(string directory, TimeProvider? clock = null, long maxFileBytes = MaxFileBytes)
    {
        _directory = directory;
        _clock = clock ?? TimeProvider.System;
        _maxFileBytes = maxFileBytes;
        _writer = Task.Run(Drain);
    }

    public void Write(LogLevel level, string category, string name, params ReadOnlySpan<LogField> fields)
    {
        try
        {
            // Formatting and queuing errors are swallowed here, so logging does not throw into the
            // caller.
            _lines.Writer.TryWrite(Line(_clock.GetUtcNow(), level, category, name, fields));
        }
        catch (Exception) { }
    }

    public bool Flush(TimeSpan timeout)
    {
        // Completing the writer ends ReadAllAsync once the queue is empty, so Drain finishes and
        // closes the file. It returns false if the timeout passes first.
        _lines.Writer.TryComplete();
        try { return _writer.Wait(timeout); }
        catch (Exception) { return false; }
    }

    public void Dispose() => Flush(TimeSpan.FromSeconds(1));

    public static string Line(DateTimeOffset at, LogLevel level, string category, string name, ReadOnlySpan<LogField> fields)
    {
        var output = new ArrayBufferWriter<byte>(256);
        using (var json = new Utf8JsonWriter(output))
        {
            json.WriteStartObject();
            json.WriteString("ts", at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
            // Any level other than Warn and Error is written as info.
            json.WriteString("level", level == LogLevel.Warn ? "warn" : level == LogLevel.Error ? "error" : "info");
            json.WriteString("cat", category);
            json.WriteString("event", name);
            // Each field writes its first non-null value in the order text, number, flag, and a
            // field with none of them becomes JSON null.
            foreach (var field in fields)
                if (field.Text is { } text) json.WriteString(field.Name, text);
                else if (field.Number is { } number) json.WriteNumber(field.Name, number);
                else if (field.Flag is { } flag) json.WriteBoolean(field.Name, flag);
                else json.WriteNull(field.Name);
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(output.WrittenSpan);
    }

    string PathOf(int index) => Path.Combine(_directory, index == 0 ? FileName : $"galsaria.{index}.log");

    async Task Drain()
    {
        try
        {
            await foreach (var line in _lines.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                Append(Encoding.UTF8.GetBytes(line + "\n"));
                // The file is flushed only when no further line is waiting, so a burst gets one
                // flush at its end.
                if (!_lines.Reader.TryPeek(out _)) Try(() => _file?.Flush());
            }
        }
        finally
        {
            Close();
        }
    }

    void Append(byte[] bytes)
    {
        // On any failure the stream is dropped, losing only this line, and the next line opens the
        // file again.
        try
        {
            _file ??= Open();
            // Only a non-empty file is rolled, so a line larger than the limit still goes into a
            // fresh file. With a 2 MiB limit, a 100-byte line on a file 50 bytes short of 2 MiB
            // triggers a roll.
            if (_file.Length > 0 && _file.Length + bytes.Length > _maxFileBytes) { Roll(); _file = Open(); }
            _file.Write(bytes);
        }
        catch (Exception) { Close(); }
    }

    FileStream Open()
    {
        Directory.CreateDirectory(_directory);
        return new FileStream(PathOf(0), FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    void Roll()
    {
        Close();
        // With five files, galsaria.4.log is deleted and each remaining file moves up one index,
        // from 3 to 4 down to galsaria.log to 1, freeing galsaria.log for new lines.
        File.Delete(PathOf(MaxFiles - 1));
        for (var index = MaxFiles - 2; index >= 0; index--)
            if (File.Exists(PathOf(index))) File.Move(PathOf(index), PathOf(index + 1));
    }

    void Close()
    {
        var file = _file;
        // The field is cleared before disposing, so even a failed dispose leaves Append free to
        // open a new stream.
        _file = null;
        Try(() => file?.Dispose());
    }

    static void Try(Action action)
    {
        try { action(); }
        catch (Exception) { }
    }
}
