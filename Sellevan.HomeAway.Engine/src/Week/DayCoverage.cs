using System;

namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>
    /// How much of one weekday the recorder has filled.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="FilledSlots"/> is the number of distinct five-minute slots that
    /// have at least one recorded scene, not the number of scene rows - every
    /// room's recorded scene occupies its own row, and the count has to stay per
    /// slot so a seven-room house cannot look 35 minutes ahead of
    /// schedule.
    /// </para>
    /// </remarks>
    public sealed class DayCoverage
    {
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="filledSlots"/> is not in [0, 288].
        /// </exception>
        public DayCoverage(DayOfWeek day, int filledSlots)
        {
            // 288 is allowed because a day can have every one of its slots filled. Zero is the
            // normal value for a day with nothing recorded.
            if (filledSlots < 0 || filledSlots > SlotIndex.SlotsPerDay)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(filledSlots),
                    filledSlots,
                    $"Expected [0, {SlotIndex.SlotsPerDay}].");
            }

            // The constructor range-checks the count before storing it, so every instance keeps
            // FilledSlots within [0, 288]. EmptySlots therefore never goes negative.
            Day = day;
            FilledSlots = filledSlots;
        }

        /// <summary>
        /// Weekday only. Coverage is counted by weekday, not by calendar date.
        /// </summary>
        public DayOfWeek Day { get; private set; }

        /// <summary>Distinct five-minute slots with at least one recording.</summary>
        public int FilledSlots { get; private set; }

        /// <summary>
        /// This is the same for every day, so no per-day value changes the denominator.
        /// </summary>
        public int TotalSlots => SlotIndex.SlotsPerDay;

        /// <summary>Slots that still need recorded data.</summary>
        public int EmptySlots => TotalSlots - FilledSlots;

        /// <summary>
        /// Completed percent of the day, rounded down.
        /// </summary>
        public int Percent => (100 * FilledSlots) / TotalSlots;

        /// <summary>
        /// Whether the day is fit for Vacation Mode to replay from. Equivalent to
        /// <see cref="Coverage.MinimumFilledSlotsPerDay"/> filled slots.
        /// </summary>
        public bool IsSufficient =>
            EmptySlots <= SlotIndex.SlotsPerDay - SlotIndex.SlotsPerDay * Coverage.MinimumFillRatio;
    }
}
