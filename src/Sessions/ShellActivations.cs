/*
 * Remembers which process ids the agent registered and when, so a caller can ask whether a process
 * was registered within the last fifteen seconds. Register and IsRecent share one dictionary
 * guarded by a lock on that dictionary. Time comes from a replaceable Clock, and Reset empties the
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValbeLor.Sessions
{
    /// <summary>
    /// Activations the agent itself launched, remembered for a short grace period.
    /// </summary>
    public static class ShellActivations
    {
        public static readonly TimeSpan Grace = TimeSpan.FromSeconds(15);

        /// <summary>Test seam.</summary>
        internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;

        private static readonly Dictionary<int, DateTimeOffset> started = new Dictionary<int, DateTimeOffset>();

        public static void Register(int processId)
        {
            // Zero and negative ids are ignored, so they never count as recent.
            if (processId <= 0) return;
            lock (started)
            {
                var now = Clock();
                // Expired entries are pruned only here, on each Register, so IsRecent must check
                // the age itself.
                foreach (var expired in started.Where(e => now - e.Value > Grace).Select(e => e.Key).ToArray())
                    started.Remove(expired);
                started[processId] = now;
            }
        }

        public static bool IsRecent(int processId, long startTicks)
        {
            lock (started)
            {
                return started.TryGetValue(processId, out var at)
                    && Clock() - at <= Grace
                    && (startTicks == 0 || startTicks <= at.UtcDateTime.ToFileTimeUtc());
            }
        }

        internal static void Reset()
        {
            lock (started) started.Clear();
        }
    }
}
