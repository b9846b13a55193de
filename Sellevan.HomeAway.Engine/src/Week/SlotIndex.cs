using System;

namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>
    /// Maps times onto the week's five-minute slots.
    ///
    /// This keeps the Pyng 288-slot shape on purpose: 04:14:30 belongs
    /// to slot 51 and its wall-clock end is 04:15:00.
    /// </summary>
    /// <remarks>
    /// 2016 duplicated this mapping in four places - both Spooler.cs files, the
    /// troubleshooter, and the mode changer - and two of them used different bases,
    /// so a record stamped 23:59 while the database was on UTC+1 sorted as a clock
    /// time nearly an hour late. There is exactly one here.
    /// <c>date.tt</c> asks the same question with T-SQL's <c>DATEPART(dw)</c> and
    /// gets a different answer for the same reason.
    /// </remarks>
    public static class SlotIndex
    {
        public const int SlotMinutes = 5;
        /// <summary>
        /// 1440 / 5 = 288 slots per day.
        /// </summary>
        public const int SlotsPerDay = 24 * 60 / SlotMinutes; // 288
        public const int DaysPerWeek = 7;
        public const int SlotsPerWeek = SlotsPerDay * DaysPerWeek; // 2016

        /// <summary>
        /// The table is one-based, matching <c>seqNo</c>, the <c>RowNo</c> column the
        /// spooler fills and <c>DATEDIFF(mi, 0, roundedtime) / 5 + 1</c>, which is what
        /// 2016 computed and the TEST database still holds.
        /// </summary>
        public const int FirstIndex = 1;
        /// <summary>
        /// With one-based indexing, the last slot's number equals the slot count, 288.
        /// </summary>
        public const int LastIndex = SlotsPerDay;

        /// <summary>
        /// Which five-minute slot a time of day falls in.
        ///
        /// The engine rounds every scene loaded from the processor
        /// BEFORE it records it. A scene that fires at 00:00:00 and one that fires at
        /// 00:00:04 mean the same thing, and the spooler must treat them as the same
        /// slot. A scene dated 00:58 on the following day (the refresh lag) must land
        /// in slot 12, and one dated 04:14:30 in slot 51.
        ///
        /// A time of day names a moment ON the wall clock, so its <c>DateTimeKind</c>
        /// is not meaningful and is ignored.
        /// </summary>
        public static int Of(TimeSpan timeOfDay)
        {
            // Exactly 24:00:00 is rejected. Every accepted time therefore maps into slots 1 to
            // 288.
            if (timeOfDay < TimeSpan.Zero || timeOfDay >= TimeSpan.FromDays(1))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(timeOfDay),
                    timeOfDay,
                    "Expected a time of day in [00:00:00, 24:00:00).");
            }

            // Integer division, not rounding: 04:14:30 is slot 51, not 52.
            return (int) (timeOfDay.TotalMinutes / SlotMinutes) + FirstIndex;
        }

        /// <summary>
        /// Only the time of day is used, so the Kind and the date are both ignored.
        /// </summary>
        public static int Of(DateTime at) => Of(at.TimeOfDay);

        /// <summary>
        /// The address a timestamp is recorded and replayed under: the weekday and the
        /// five-minute slot it falls in, on THIS database's wall clock.
        /// </summary>
        public static SlotAddress AddressOf(DateTime at)
        {
            // The weekday and the slot are taken from the same DateTime, so a time just after
            // midnight lands on the new day's slot 1.
            return new SlotAddress(at.DayOfWeek, Of(at));
        }

        public static TimeSpan StartOf(int index)
        {
            Validate(index);
            // Slot 1 starts at 00:00. Slot 51 starts at (51 − 1) × 5 = 250 min, which is 04:10.
            return TimeSpan.FromMinutes((index - FirstIndex) * SlotMinutes);
        }

        public static TimeSpan EndOf(int index)
        {
            Validate(index);
            // The end is exclusive. Slot 51 ends at 255 min, which is 04:15, and slot 288 ends at
            // 24:00.
            return TimeSpan.FromMinutes(index * SlotMinutes);
        }

        public static bool IsValid(int index) => index >= FirstIndex && index <= LastIndex;

        private static void Validate(int index)
        {
            if (!IsValid(index))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index), index, $"Slot index must be in [{FirstIndex}, {LastIndex}].");
            }
        }
    }
}
