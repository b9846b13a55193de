using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>
    /// How much of the scheduling week the recorder has filled, day by day.
    /// </summary>
    /// <remarks>
    /// This is the single answer to "can Vacation Mode play from the recorded
    /// schedule, or does it have to simulate?" It must
    /// use the same sufficiency test the playback planner will use when the driver
    /// leaves Home mode, and the troubleshooter only displays and advises on it.
    ///
    /// <see cref="Coverage.Evaluate"/> owns the arithmetic so the evaluator never counts
    /// slots itself and can disagree.
    /// </remarks>
    public sealed class WeekCoverage
    {
        /// <summary>
        /// Sorting by the enum value puts Sunday (0) first, whatever order the caller passed.
        /// DonorDay and RichestDay's tie-break both depend on this order.
        /// </summary>
        internal WeekCoverage(IList<DayCoverage> days)
        {
            Days = days.OrderBy(d => d.Day).ToList();
        }

        /// <summary>Every weekday present, even one with nothing recorded.</summary>
        public IList<DayCoverage> Days { get; private set; }

        /// <summary>Distinct filled slots summed over the week.</summary>
        public int FilledSlots => Days.Sum(d => d.FilledSlots);

        /// <summary>
        /// 2016 slots, which is 7 × 288. Days with no entry still count in this denominator.
        /// </summary>
        public int TotalSlots => SlotIndex.SlotsPerWeek;

        /// <summary>
        /// This rounds down. With 1000 filled slots it gives 100000 / 2016 = 49%.
        /// </summary>
        public int Percent => (100 * FilledSlots) / TotalSlots;

        /// <summary>Days with enough recorded data to play from.</summary>
        public IList<DayCoverage> SufficientDays => Days.Where(d => d.IsSufficient).ToList();

        /// <summary>Days still short and needing a copy in Hybrid mode.</summary>
        public IList<DayCoverage> InsufficientDays => Days.Where(d => !d.IsSufficient).ToList();

        /// <summary>
        /// True once at least one full day is recorded, which is when the driver may
        /// leave Home mode at all - <see cref="Coverage.MinimumFillRatio"/>'s whole
        /// job.
        /// </summary>
        public bool CanEnterAwayMode => SufficientDays.Count > 0;

        /// <summary>
        /// The day whose recording can stand in for a short day under
        /// <see cref="Playback.PlaybackMode.Hybrid"/>: the first full one in the
        /// week. Null when there is none.
        /// </summary>
        /// <remarks>
        /// If none is full the house simulates instead, and neither the replaced
        /// days nor this one are touched: this must
        /// degrade to simulation instead of mutating recorded data.
        /// </remarks>
        public DayCoverage DonorDay => Days.FirstOrDefault(d => d.IsSufficient);

        /// <summary>
        /// The day with the most recorded data, breaking ties towards Sunday - the
        /// finest donor there is when no day reaches the threshold.
        /// </summary>
        public DayCoverage RichestDay => Days
            .OrderByDescending(d => d.FilledSlots)
            .ThenBy(d => d.Day)
            .First();

        /// <summary>
        /// The short days Hybrid mode would fill from <see cref="DonorDay"/>.
        /// Empty when there is no donor, because the house will simulate: nothing
        /// is copied and nothing in recorded data is overwritten.
        /// </summary>
        public IList<DayOfWeek> DaysNeedingCopy => CanEnterAwayMode
            ? InsufficientDays.Select(d => d.Day).ToList()
            : new List<DayOfWeek>();
    }
}
