/*
 * Tests HomeAwayTroubleshootEvaluator.Build on a probe where every check passes except coverage.
 * One test fails the credentials check to show that every later check is reported as skipped. The
 * other shows that the coverage warning's wording changes with the Monday slot count.
 */
using System;
using System.Linq;
using Sellevan.HomeAway.Engine.Troubleshooting;
using Sellevan.HomeAway.Engine.Week;
using Xunit;

namespace HomeAway.Tests.Engine
{
    public class EvaluatorTests
    {
        /// <summary>
        /// Monday's slot count is the only input that varies; 0 means nothing recorded and 100 is
        /// below the 231 a sufficient day needs, so both leave coverage at Warn.
        /// </summary>
        private static ProbeResults Healthy(int mondaySlots) => new ProbeResults
        {
            Now = new DateTime(2024, 3, 4, 12, 0, 0), Licensed = true, ApiReachable = true, CredentialsAccepted = true,
            RoomCount = 2, ParticipatingRoomCount = 2, SceneCount = 4, DatabasePresent = true, DatabaseWritable = true,
            SeededSlotCount = SlotIndex.SlotsPerWeek, LastRecordedAt = new DateTime(2024, 3, 4, 11, 58, 0),
            Coverage = PlaybackTests.Week(mondaySlots),
        };

        [Fact]
        public void First_failure_skips_the_rest_of_the_chain()
        {
            var probe = Healthy(0);
            probe.CredentialsAccepted = false;
            var report = HomeAwayTroubleshootEvaluator.Build(probe);
            Assert.Equal(
                "Licence:Pass ProcessorApi:Pass Credentials:Fail Rooms:Skip Scenes:Skip Database:Skip Seed:Skip Recording:Skip Coverage:Skip",
                string.Join(" ", report.Checks.Select(c => c.Id + ":" + c.Status)));
        }

        [Theory]
        [InlineData(0, "would simulate a plausible day")]
        [InlineData(100, "would replay what has been recorded and simulate the rest")]
        public void Coverage_advice_follows_the_mode_that_would_play(int mondaySlots, string wording)
        {
            var check = HomeAwayTroubleshootEvaluator.Build(Healthy(mondaySlots)).Checks.Single(c => c.Id == CheckId.Coverage);
            Assert.Equal(CheckStatus.Warn, check.Status);
            Assert.Contains(wording, check.Detail);
        }
    }
}
