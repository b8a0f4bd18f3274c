using System;

namespace Galsaria.Core
{
    /// <summary>
    /// One client-observed thing the running system did, recorded as an event.
    /// </summary>
    public abstract record ClientMetricEvent
    {
        /// <summary>
        /// This is ten minutes. Rewrite converts to long before clamping, so a duration beyond int
        /// range still ends at this value and a negative one ends at zero.
        /// </summary>
        public const int MaxDurationMs = 600000;
        public const int MaxStalls = 10000;

        /// <summary>
        /// Only the nested records can derive from this type, so RewriteEnded, HookStall and
        /// Updater are the only events.
        /// </summary>
        private ClientMetricEvent() { }

        /// <summary>
        /// Records the end of a rewrite, with its duration clamped to the range from zero to <see cref="MaxDurationMs"/>.
        /// </summary>
        public static RewriteEnded Rewrite(Rewrite rewrite, RewriteOutcome outcome, TimeSpan duration) =>
            new RewriteEnded(
                JobQueue.KindOf(rewrite),
                outcome,
                (int)Math.Clamp((long)duration.TotalMilliseconds, 0L, MaxDurationMs));

        /// <summary>
        /// A rewrite of a given kind that ended with an outcome after a duration.
        /// </summary>
        public sealed record RewriteEnded(
            string Kind,
            RewriteOutcome Outcome,
            int DurationMs) : ClientMetricEvent;

        /// <summary>
        /// A count of hook stalls.
        /// </summary>
        public sealed record HookStall(int Count) : ClientMetricEvent;

        /// <summary>
        /// One attempt of the updater, together with its action and outcome.
        /// </summary>
        public sealed record Updater(UpdaterAction Action, UpdaterOutcome Outcome) : ClientMetricEvent;
    }
}
