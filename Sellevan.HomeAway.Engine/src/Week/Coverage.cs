using System;
using System.Collections.Generic;

namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>
    /// Works out how much of the week the recorder has filled.
    ///
    /// "Can we play for the week?" is answered in one place. The troubleshooter and
    /// the playback planner must use this same test, or a
    /// house that tells you it is ready will still be simulated on the night.
    /// </summary>
    public static class Coverage
    {
        /// <summary>
        /// A day with at least this share of its slots recorded is fit to serve
        /// Vacation Mode.
        /// </summary>
        public const double MinimumFillRatio = 0.80;

        /// <summary>
        /// Filled slots a day needs to be sufficient: 231 of the 288 in a day.
        /// </summary>
        public static int MinimumFilledSlotsPerDay
        {
            // This must give the same answer as DayCoverage.IsSufficient. A change to either
            // rounding breaks the one shared test.
            get
            {
                // 288 − 288 × 0.80 = 57.6, which truncates to 57 empty slots allowed. The result
                // is 288 − 57 = 231 filled slots.
                int maximumEmpty = (int) (SlotIndex.SlotsPerDay - SlotIndex.SlotsPerDay * MinimumFillRatio);
                return SlotIndex.SlotsPerDay - maximumEmpty;
            }
        }

        /// <summary>
        /// Assesses a week from the number of distinct recorded slots on each day.
        /// Days absent from <paramref name="filledSlotsPerDay"/> count as empty, so
        /// this works on the sparse output of a count query.
        /// </summary>
        /// <remarks>
        /// Assess a single day by passing one entry:
        /// <c>Evaluate(new Dictionary&lt;DayOfWeek, int&gt; { { DayOfWeek.Monday, 42 } })</c>.
        /// </remarks>
        public static WeekCoverage Evaluate(IDictionary<DayOfWeek, int> filledSlotsPerDay)
        {
            // A null map throws. An empty map is valid and yields seven days at zero.
            if (filledSlotsPerDay == null) throw new ArgumentNullException(nameof(filledSlotsPerDay));

            var days = new List<DayCoverage>(SlotIndex.DaysPerWeek);
            // Building from the enum gives exactly seven days, one per weekday. Extra keys in the
            // map are never read.
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                int filled;
                if (!filledSlotsPerDay.TryGetValue(day, out filled)) filled = 0;
                // A negative count, or one above 288, from the map throws here through
                // DayCoverage's range check.
                days.Add(new DayCoverage(day, filled));
            }
            return new WeekCoverage(days);
        }
    }
}
