namespace Sellevan.Selvilin.HomeAway.Data
{
    using Sellevan.Selvilin.HomeAway.Models;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The recorded week: the 2016 time slots and the scenes recorded in them.
    /// </summary>
    public interface ILightingRepository
    {
        /// <summary>Every slot of a day with its records, in slot order; null when there is no database.</summary>
        IList<TimeSlot> GetTimeSlots(DayOfWeek day);

        /// <summary>One slot of a day with its records; null when there is no database or no such slot.</summary>
        TimeSlot GetTimeSlot(int index, DayOfWeek day);

        /// <summary>Replaces everything recorded in a slot with <paramref name="records"/>.</summary>
        void ReplaceSlotRecords(long timeSlotId, ICollection<Record> records);

        void SaveRecord(Record record);

        void SaveRecords(ICollection<Record> records);

        void RemoveRecord(Record record);

        /// <summary>Distinct slots with at least one record, by weekday; days with none are absent.</summary>
        IDictionary<DayOfWeek, int> CountFilledSlotsPerDay();

        /// <summary>Records per slot index, by weekday; empty slots are absent.</summary>
        IDictionary<DayOfWeek, IDictionary<int, int>> GetSlotGrid();

        int CountTimeSlots();
    }
}
