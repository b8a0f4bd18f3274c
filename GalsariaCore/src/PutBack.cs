/*
 * Chooses the next clipboard step from timestamps: a read at or after the paste wins, then content
 * that is not own, then a timeout after the paste.
 */
using System;

namespace Galsaria.Core;

public abstract record PutBackStep
{
  private PutBackStep () { }

  public sealed record Wait ( TimeSpan Until ) : PutBackStep;

  public sealed record PutBack : PutBackStep;

  public sealed record LeaveResult : PutBackStep;

  public sealed record KeepNewer : PutBackStep;
}

public static class ClipboardPutBack
{
  public static TimeSpan Margin { get; } = TimeSpan.FromMilliseconds( 150 );
  public static TimeSpan Limit { get; } = TimeSpan.FromSeconds( 2 );

  public static PutBackStep Next ( TimeSpan pastedAt, TimeSpan? lastReadAt, bool isOwn, TimeSpan now )
  {
    // Example: pasted at 1.0s, read at 1.2s, now 1.3s gives Wait(1.35s), and at 1.35s it gives
    // PutBack.
    if ( lastReadAt is { } last && last >= pastedAt )
    {
      return now >= last + Margin ? new PutBackStep.PutBack() : new PutBackStep.Wait( last + Margin );
    }

    // Reached only with no read since the paste; content that is not own is kept whatever the
    // time.
    if ( !isOwn )
    {
      return new PutBackStep.KeepNewer();
    }

    return now >= pastedAt + Limit ? new PutBackStep.LeaveResult() : new PutBackStep.Wait( pastedAt + Limit );
  }
}
