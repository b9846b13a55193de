/*
 * Tests the playback parts on their own: PlaybackModeSelector against coverage built from a Monday
 * slot count, and SunsetAnchoredDay's sunset and lit evening at fixed coordinates. It also covers
 * RoomSceneCatalogue's list of rooms that cannot be simulated and SimulatedPlaybackSource's choice
 * of All On or All Off per room. Week is shared with EvaluatorTests so both build coverage the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.HomeAway.Engine.Playback;
using Sellevan.HomeAway.Engine.Pyng;
using Sellevan.HomeAway.Engine.Week;
using Xunit;

namespace HomeAway.Tests.Engine
{
    public class PlaybackTests
    {
        private const double Lat = 51.5074, Lon = -0.1278;

        internal static WeekCoverage Week(int mondaySlots) =>
            Coverage.Evaluate(new Dictionary<DayOfWeek, int> { { DayOfWeek.Monday, mondaySlots } });

        /// <summary>
        /// Rows give the requested mode, the Monday slots and the expected mode. None on a
        /// sufficient day resolves to Hybrid. A day under 231 slots steps Auto and Hybrid down to
        /// Blended, and an empty day steps Auto and Blended down to Simulation.
        /// </summary>
        [Theory]
        [InlineData(PlaybackMode.None, 231, PlaybackMode.Hybrid)]
        [InlineData(PlaybackMode.Auto, 230, PlaybackMode.Blended)]
        [InlineData(PlaybackMode.Auto, 0, PlaybackMode.Simulation)]
        [InlineData(PlaybackMode.Hybrid, 231, PlaybackMode.Hybrid)]
        [InlineData(PlaybackMode.Hybrid, 10, PlaybackMode.Blended)]
        [InlineData(PlaybackMode.Blended, 231, PlaybackMode.Blended)]
        [InlineData(PlaybackMode.Blended, 0, PlaybackMode.Simulation)]
        [InlineData(PlaybackMode.Simulation, 231, PlaybackMode.Simulation)]
        public void Selector_resolves_requested_mode_against_coverage(PlaybackMode asked, int slots, PlaybackMode expected)
        {
            Assert.Equal(expected, PlaybackModeSelector.Resolve(asked, Week(slots)));
        }

        [Theory]
        [InlineData(6, 21, 1, "21:21")]
        [InlineData(12, 21, 0, "15:53")]
        public void Sunset_matches_London(int month, int day, int offsetHours, string expected)
        {
            var sunset = SunsetAnchoredDay.For(new DateTime(2024, month, day), Lat, Lon, TimeSpan.FromHours(offsetHours)).Sunset;
            // Passes when the computed sunset lies within ten minutes of the expected time, in
            // either direction.
            Assert.InRange((sunset - TimeSpan.Parse(expected)).Duration().TotalMinutes, 0, 10);
        }

        [Fact]
        public void Evening_is_lit_from_sunset_until_bedtime()
        {
            var june = SunsetAnchoredDay.For(new DateTime(2024, 6, 21), Lat, Lon, TimeSpan.FromHours(1));
            // On this date sunset is near 21:21, so 20:00 is before the evening, 21:40 is inside
            // it and 23:00 is past its end.
            Assert.False(june.IsLit(new TimeSpan(20, 0, 0)));
            Assert.True(june.IsLit(new TimeSpan(21, 40, 0)));
            Assert.False(june.IsLit(new TimeSpan(23, 0, 0)));
            // Midnight sun (Tromsø): sunset is at or after bedtime, so no evening at all.
            var north = SunsetAnchoredDay.For(new DateTime(2024, 6, 21), 69.65, 18.96, TimeSpan.FromHours(2));
            Assert.False(north.IsLit(new TimeSpan(22, 59, 0)));
        }

        private static PyngScene Scene(int id, int room, string name, string type = null) =>
            new PyngScene { Id = id, RoomId = room, Name = name, Type = type };

        [Fact]
        public void Catalogue_needs_both_lighting_scenes()
        {
            // Room 5 is fine despite its spacing and case, and its null type counts like
            // "Lighting". Room 2 is listed because its All Off is Media. Room 9, whose scenes are
            // both Media, is not reported.
            var catalogue = RoomSceneCatalogue.Build(new[]
            {
                Scene(1, 5, " all on "), Scene(2, 5, "ALL OFF", "Lighting"),
                Scene(3, 2, "All On"), Scene(4, 2, "All Off", "Media"),
                Scene(5, 9, "All On", "Media"), Scene(6, 9, "All Off", "Media"),
            });
            Assert.Equal(new[] { 2 }, catalogue.RoomsThatCannotSimulate);
            // A null scene list gives an empty result rather than throwing.
            Assert.Empty(RoomSceneCatalogue.Build(null).RoomsThatCannotSimulate);
        }

        [Fact]
        public void Simulation_recalls_All_On_in_the_evening_and_All_Off_otherwise()
        {
            var scenes = new[] { Scene(11, 3, "All On"), Scene(12, 3, "All Off"), Scene(21, 1, "All On"), Scene(22, 1, "All Off") };
            var source = new SimulatedPlaybackSource(() => RoomSceneCatalogue.Build(scenes),
                d => SunsetAnchoredDay.For(d, Lat, Lon, TimeSpan.FromHours(1)));
            // The expected strings put room 1 before room 3, although the scene list gives room 3
            // first.
            Func<DateTime, string> at = t => string.Join(",", source.RecordsAt(t).Select(r => r.RoomId + ":" + r.SceneId));
            // 22:00 on this date is after sunset, so each room gets All On; at 15:00 each gets All
            // Off.
            Assert.Equal("1:21,3:11", at(new DateTime(2024, 6, 21, 22, 0, 0)));
            Assert.Equal("1:22,3:12", at(new DateTime(2024, 6, 21, 15, 0, 0)));
        }
    }
}
