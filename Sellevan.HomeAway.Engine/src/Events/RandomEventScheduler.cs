using System;

namespace Sellevan.HomeAway.Engine.Events
{
    /// <summary>Where a daily A/V window may start and how long it may last.</summary>
    public sealed class EventWindowBounds
    {
        public EventWindowBounds(int earliestStartHour, int latestStartHour, int minDurationMinutes, int maxDurationMinutes)
        {
            EarliestStartHour = earliestStartHour;
            LatestStartHour = latestStartHour;
            MinDurationMinutes = minDurationMinutes;
            MaxDurationMinutes = maxDurationMinutes;
        }

        /// <summary>The window starts no earlier than this hour's first minute...</summary>
        public int EarliestStartHour { get; private set; }

        /// <summary>...and no later than this hour's last minute.</summary>
        public int LatestStartHour { get; private set; }

        public int MinDurationMinutes { get; private set; }
        public int MaxDurationMinutes { get; private set; }
    }

    /// <summary>One A/V window, as local times of day.</summary>
    public sealed class EventWindow
    {
        public EventWindow(TimeSpan start, TimeSpan end)
        {
            Start = start;
            End = end;
        }

        public TimeSpan Start { get; private set; }
        public TimeSpan End { get; private set; }
    }

    /// <summary>Picks the day's A/V windows at random within bounds.</summary>
    public static class RandomEventScheduler
    {
        public static readonly EventWindowBounds MorningDefaults = new EventWindowBounds(6, 9, 30, 90);
        public static readonly EventWindowBounds EveningDefaults = new EventWindowBounds(17, 20, 30, 90);

        /// <summary>
        /// A start on a whole minute in [Earliest:00, Latest:59] and a duration of whole minutes
        /// in [Min, Max].
        /// </summary>
        public static EventWindow Pick(EventWindowBounds bounds, Random random)
        {
            var start = TimeSpan.FromMinutes(random.Next(bounds.EarliestStartHour * 60, (bounds.LatestStartHour + 1) * 60));
            var duration = TimeSpan.FromMinutes(random.Next(bounds.MinDurationMinutes, bounds.MaxDurationMinutes + 1));
            return new EventWindow(start, start + duration);
        }
    }
}
