using System.Diagnostics;
using Galsaria.Core;

namespace Galsaria.Text;

/// <summary>A clipboard write of ours.</summary>
/// <remarks>Written from the paste's thread and read on the clipboard's, every cross-thread field volatile.</remarks>
internal sealed class PendingPaste
{
    public PendingPaste(
        string text, IReadOnlySet<uint> targetProcesses, bool isChromium)
    {
        Text = text;
        TargetProcesses = targetProcesses;
        IsChromium = isChromium;
    }

    public string Text { get; }
    public IReadOnlySet<uint> TargetProcesses { get; }
    public bool IsChromium { get; }

    long _lastRead;

    public bool IsSent => Volatile.Read(in _sent) == 1;

    uint _sequence;
    int _sent;

    public void Sent() => Volatile.Write(ref _sent, 1);
    public uint Sequence => Volatile.Read(in _sequence);

    /// <summary>
    /// Only the first sequence is kept (compare with 0). Rendered overwrites it.
    /// </summary>
    public void Written(uint sequence) => Interlocked.CompareExchange(ref _sequence, sequence, 0);

    public void Rendered(uint sequence) => Volatile.Write(ref _sequence, sequence);

    public TimeSpan? LastReadAt
    {
        get
        {
            var ticks = Volatile.Read(in _lastRead);
            // Zero means never read. Otherwise it is the time elapsed since the last read.
            return ticks == 0 ? null : Stopwatch.GetElapsedTime(0, ticks);
        }
    }

    /// <summary>
    /// Stamps each read so the put-back waits for it.
    /// </summary>
    public void Read() => Volatile.Write(ref _lastRead, Stopwatch.GetTimestamp());
}
