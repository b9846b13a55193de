/*
 * Keeps a bounded, lock-guarded history of event log entries, newest first: Add pushes at the head
 * and trims the tail, while Snapshot and Newest read under the same lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.Selvilin.HomeAway.Commissioning
{
    /// <summary>
    /// The last fifty outcomes, newest first.
    /// </summary>
    public sealed class EventLogBuffer
    {
        public const int Capacity = 50;

        private readonly object _lock = new object();
        private readonly LinkedList<EventLogEntry> _entries = new LinkedList<EventLogEntry>();

        public void Add(EventLogEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            lock (_lock)
            {
                _entries.AddFirst(entry);
                // After the 51st entry is added, the oldest one at the tail is dropped, so the
                // count stays at Capacity.
                while (_entries.Count > Capacity)
                {
                    _entries.RemoveLast();
                }
            }
        }

        public IReadOnlyList<EventLogEntry> Snapshot()
        {
            lock (_lock)
            {
                // ToList copies the entries, so callers can enumerate the result without holding
                // the lock.
                return _entries.ToList();
            }
        }

        /// <summary>The single newest outcome.</summary>
        public EventLogEntry Newest()
        {
            lock (_lock)
            {
                return _entries.First == null ? null : _entries.First.Value;
            }
        }
    }
}
