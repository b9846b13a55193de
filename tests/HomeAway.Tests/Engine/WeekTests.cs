/*
 * Checks the range and truncation of SlotIndex.Of and the 231-slot threshold for CanEnterAwayMode.
 */
using System;
using Sellevan.HomeAway.Engine.Week;
using Xunit;

namespace HomeAway.Tests.Engine
{
    public class WeekTests
    {
        [Fact]
        public void Slot_index_truncates_and_rejects_midnight_end()
        {
            // 4:14:30 is 254 minutes, which truncates to 50 five-minute slots, giving index 51
            // one-based; 1439 minutes likewise give 288.
            Assert.Equal(51, SlotIndex.Of(new TimeSpan(4, 14, 30)));
            Assert.Equal(288, SlotIndex.Of(new TimeSpan(23, 59, 59)));
            Assert.Throws<ArgumentOutOfRangeException>(() => SlotIndex.Of(TimeSpan.FromHours(24)));
        }

        [Fact]
        public void A_day_is_sufficient_from_231_slots()
        {
            Assert.True(PlaybackTests.Week(231).CanEnterAwayMode);
            Assert.False(PlaybackTests.Week(230).CanEnterAwayMode);
        }
    }
}
