/*
 * Tests the random event windows and the daily event service. Pick is drawn 5000 times with a
 * fixed seed for each default bounds set, and the draws must reach, not just stay within, the
 * earliest and latest start minute and the shortest and longest duration. The poll test drives the
 * service minute by minute from noon until 6 March. It expects a new plan at the first poll and at
 * midnight, each followed by its window boundaries in time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.HomeAway.Engine.Events;
using Xunit;

namespace HomeAway.Tests.Engine
{
    public class EventTests
    {
        [Fact]
        public void Picks_stay_within_bounds_and_reach_both_ends()
        {
            var random = new Random(7);
            foreach (var b in new[] { RandomEventScheduler.MorningDefaults, RandomEventScheduler.EveningDefaults })
            {
                // Seed 7 makes the 5000 draws repeatable from run to run.
                var picks = Enumerable.Range(0, 5000).Select(_ => RandomEventScheduler.Pick(b, random)).ToList();
                Assert.Equal(b.EarliestStartHour * 60, picks.Min(w => w.Start.TotalMinutes));
                // Starts span the whole of LatestStartHour, so hours 6 to 8 would allow minutes
                // 360 through 8*60+59 = 539.
                Assert.Equal(b.LatestStartHour * 60 + 59, picks.Max(w => w.Start.TotalMinutes));
                Assert.Equal(b.MinDurationMinutes, picks.Min(w => (w.End - w.Start).TotalMinutes));
                Assert.Equal(b.MaxDurationMinutes, picks.Max(w => (w.End - w.Start).TotalMinutes));
            }
        }

        [Fact]
        public void Poll_plans_each_date_and_raises_boundaries_in_order()
        {
            var service = new DailyEventService(new NullLog());
            var seen = new List<string>();
            var plans = new List<DailyEventPlan>();
            var now = new DateTime(2024, 3, 4, 12, 0, 0);
            // note reads now when each event fires, so every entry carries the poll time that
            // raised it.
            Action<string> note = name => seen.Add(name + now.ToString(" d HH:mm"));
            service.WindowsChanged += (s, e) => { plans.Add(service.Today); note("plan"); };
            service.MorningStarted += (s, e) => note("ms");
            service.MorningEnded += (s, e) => note("me");
            service.EveningStarted += (s, e) => note("es");
            service.EveningEnded += (s, e) => note("ee");

            // Started at noon: the morning is already past, so day one raises the evening only.
            for (; now.Day < 6; now = now.AddMinutes(1)) service.Poll(now);

            // Expected times come from the plans captured at WindowsChanged, so the check holds
            // whatever random windows were picked.
            Func<string, int, TimeSpan, string> at = (name, d, t) => $"{name} {d} {t:hh\\:mm}";
            Assert.Equal(new[]
            {
                "plan 4 12:00", at("es", 4, plans[0].Evening.Start), at("ee", 4, plans[0].Evening.End),
                "plan 5 00:00", at("ms", 5, plans[1].Morning.Start), at("me", 5, plans[1].Morning.End),
                at("es", 5, plans[1].Evening.Start), at("ee", 5, plans[1].Evening.End),
            }, seen);
            // The second plan is dated 5 March, the date of the midnight poll that produced it.
            Assert.Equal(new DateTime(2024, 3, 5), plans[1].Date);
        }
    }
}
