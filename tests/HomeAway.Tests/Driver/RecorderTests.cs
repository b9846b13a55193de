/*
 * Runs RecorderService passes end to end. Each test starts from a recreated database file and sets
 * the house to a known state by recalling scenes through the shared PyngClient. It then runs one
 * pass at a fixed time and checks either the records stored for that slot or the scenes left
 * active. The Recorder helper wires the service from lambdas, so each test can set the away state,
 * playback mode, room inclusion, donor day, licence and client on its own. Its simulated source
 * computes sunsets for fixed coordinates with a zero UTC offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HomeAway.Tests.Engine;
using Sellevan.HomeAway.Engine.Playback;
using Sellevan.HomeAway.Engine.Week;
using Sellevan.Selvilin.HomeAway.Data;
using Record = Sellevan.Selvilin.HomeAway.Models.Record;
using Sellevan.Selvilin.HomeAway.Pyng;
using Sellevan.Selvilin.HomeAway.Recording;
using Xunit;

namespace HomeAway.Tests.Driver
{
    /// <summary>
    /// The recorder behind the licence (handed <c>() =&gt; true</c>), against the processor stand-in and
    /// a fresh database. House: Whole House (1); Living Room (2: All On 20, All Off 21, Movie 22);
    /// Kitchen (3: 30, 31); Bedroom (4: 40, 41).
    /// </summary>
    [Collection("Processor")]
    public class RecorderTests
    {
        // A Monday in December: London's sunset is before 16:00.
        private static readonly DateTime Evening = new DateTime(2026, 12, 14, 20, 0, 0);
        /// <summary>
        /// Same Monday before that sunset, used for the daytime side of simulation.
        /// </summary>
        private static readonly DateTime Afternoon = new DateTime(2026, 12, 14, 14, 0, 0);

        private readonly SqLiteLightingRepository _repository = new SqLiteLightingRepository();
        private readonly PyngClient _pyng = new PyngClient(new NullLog());

        public RecorderTests()
        {
            // xUnit builds a new class instance per test, so this deletion and recreation keeps
            // one test's records out of the next.
            File.Delete(SqLiteBaseRepository.DbFile);
            SqLiteBaseRepository.EnsureDatabase();
        }

        private RecorderService Recorder(bool away = false, PlaybackMode mode = PlaybackMode.Hybrid, IRoomInclusion inclusion = null,
                                         DayOfWeek? donor = null, bool licensed = true, PyngClient pyng = null)
        {
            // Declared first so the catalogue lambda can read recorder.KnownScenes; the lambda
            // captures the variable and sees the service assigned below whenever it later runs.
            RecorderService recorder = null;
            var simulated = new SimulatedPlaybackSource(() => RoomSceneCatalogue.Build(recorder.KnownScenes),
                date => SunsetAnchoredDay.For(date, 51.5074, -0.1278, TimeSpan.Zero));
            // Each setting is a lambda over the helper's arguments; the () => false argument stays
            // fixed for every test here.
            recorder = new RecorderService(new NullLog(), _repository, pyng ?? _pyng, () => away, () => inclusion ?? RoomInclusionSet.All(),
                () => donor, () => mode, simulated, () => false, () => licensed);
            return recorder;
        }

        private void Recall(params int[] scenes)
        {
            // Asserts each recall was accepted, so a refused scene fails the test during setup
            // rather than later.
            foreach (var scene in scenes) Assert.True(_pyng.RecallScene(scene));
        }

        /// <summary>
        /// Active lighting scene ids sorted ascending, so they compare directly with the expected
        /// arrays.
        /// </summary>
        private int[] Active() => _pyng.GetScenes().Where(s => s.IsActive && s.IsLighting).Select(s => s.Id).OrderBy(id => id).ToArray();

        /// <summary>
        /// Sorted scene ids stored for the day in the slot that the given time falls in.
        /// </summary>
        private int[] Recorded(DayOfWeek day, DateTime at) =>
            _repository.GetTimeSlot(SlotIndex.Of(at), day).Records.Select(r => r.SceneId).OrderBy(id => id).ToArray();

        [Fact]
        public void At_home_a_pass_records_each_rooms_active_lighting_scene_into_the_slot()
        {
            Recall(22, 31, 40);
            var recorder = Recorder();
            var result = recorder.RunOnce(Evening);
            Assert.Equal(TickOutcome.Succeeded, result.Outcome);
            Assert.Contains("Living Room: Movie", result.Message);
            // The whole house's active scene (10) is not a room's.
            Assert.Equal(new[] { 22, 31, 40 }, Recorded(DayOfWeek.Monday, Evening));
            // A successful pass stamps its run time as LastRecordedAt.
            Assert.Equal(Evening, recorder.LastRecordedAt);
        }

        [Fact]
        public void Unlicensed_skips_and_an_unreachable_processor_fails_with_its_reason()
        {
            var ticks = new List<TickEventArgs>();
            var unlicensed = Recorder(licensed: false);
            unlicensed.Ticked += (s, e) => ticks.Add(e);
            // An unlicensed pass still raises Ticked exactly once while writing no records.
            Assert.Equal(TickOutcome.Skipped, unlicensed.RunOnce(Evening).Outcome);
            Assert.Single(ticks);
            Assert.Empty(_repository.GetTimeSlot(SlotIndex.Of(Evening), DayOfWeek.Monday).Records);

            // Port 1 on localhost gives a client that cannot connect, and the failed pass must
            // carry that client's LastError in its message.
            var offline = new PyngClient(new NullLog(), "localhost:1");
            var failed = Recorder(pyng: offline).RunOnce(Evening);
            Assert.Equal(TickOutcome.Failed, failed.Outcome);
            Assert.Contains(offline.LastError, failed.Message);
        }

        [Fact]
        public void Away_in_hybrid_recalls_the_slots_recording_but_not_for_excluded_rooms()
        {
            Recall(22, 31, 40);
            Recorder().RunOnce(Evening);
            // The scenes now differ from the recording, which shows which rooms were replayed:
            // rooms 2 and 3 return to 22 and 31, while excluded room 4 keeps 41.
            Recall(21, 30, 41);
            var result = Recorder(away: true, inclusion: new RoomInclusionSet(new[] { 4 })).RunOnce(Evening);
            Assert.Equal(TickOutcome.Succeeded, result.Outcome);
            Assert.Equal(new[] { 10, 22, 31, 41 }, Active());
        }

        [Fact]
        public void A_thin_day_replays_the_donor_day()
        {
            var sunday = _repository.GetTimeSlots(DayOfWeek.Sunday);
            // Every Sunday slot gets scene 22 for room 2, while Monday stays empty.
            _repository.SaveRecords(sunday.Select(s => new Record { SceneId = 22, RoomId = 2, TimeSlot = s }).ToList());
            Recall(21);
            // With Monday empty, the away pass plays from the Sunday donor and turns room 2 from
            // 21 back to 22.
            Recorder(away: true, donor: DayOfWeek.Sunday).RunOnce(Evening);
            Assert.Contains(22, Active());
        }

        [Fact]
        public void Simulation_recalls_all_on_after_sunset_and_all_off_before()
        {
            Assert.Equal(TickOutcome.Succeeded, Recorder(away: true, mode: PlaybackMode.Simulation).RunOnce(Evening).Outcome);
            // 20:00 is after the December sunset, so each room gets All On (20, 30, 40); at 14:00
            // each gets All Off (21, 31, 41), and whole-house scene 10 stays active in both.
            Assert.Equal(new[] { 10, 20, 30, 40 }, Active());
            Recorder(away: true, mode: PlaybackMode.Simulation).RunOnce(Afternoon);
            Assert.Equal(new[] { 10, 21, 31, 41 }, Active());
        }
    }
}
