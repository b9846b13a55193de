/*
 * Identifies a weekly slot by weekday and slot index, with value equality on both fields so it can
 * serve as a dictionary or set key.
 */
using System;

namespace Sellevan.HomeAway.Engine.Week
{
    public struct SlotAddress : IEquatable<SlotAddress>
    {
        public SlotAddress(DayOfWeek day, int index)
        {
            Day = day;
            Index = index;
        }

        public DayOfWeek Day { get; private set; }
        public int Index { get; private set; }

        public bool Equals(SlotAddress other)
        {
            return Day == other.Day &&
                   Index == other.Index;
        }

        public override bool Equals(object obj)
        {
            // A null or non-SlotAddress argument returns false.
            return obj is SlotAddress && Equals((SlotAddress)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplication binds before XOR, e.g. Monday (1), index 3 gives 397 ^ 3 = 398.
                return (int)Day * 397 ^ Index;
            }
        }

        public override string ToString()
        {
            // Renders the day name, then the slot's start from SlotIndex.StartOf as hours and
            // minutes.
            return Day.ToString() + " " + SlotIndex.StartOf(Index).ToString("hh\\:mm");
        }
    }
}
