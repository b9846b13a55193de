/*
 * A background thread runs one pass at start, then one at each slot boundary, until disposed;
 * RunOnce can also run a pass, and a lock keeps passes from overlapping. Each pass checks the
 * licence and reads rooms and lighting scenes into KnownScenes. At home it then writes each room's
 * active scene into the current slot; when away it recalls the scenes that the playback mode picks
 * for the slot. Every pass yields a TickEventArgs, which is returned and also raised through
 * Ticked once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sellevan.HomeAway.Engine.Playback;
using Sellevan.HomeAway.Engine.Pyng;
using Sellevan.HomeAway.Engine.Week;
using Sellevan.Logging.Abstractions;
using Sellevan.Selvilin.HomeAway.Data;
using Sellevan.Selvilin.HomeAway.Models;
using Sellevan.Selvilin.HomeAway.Pyng;

namespace Sellevan.Selvilin.HomeAway.Recording
{
    /// <summary>
    /// Once every five-minute slot: at home, records the active lighting scene of each room into the
    /// slot; in Vacation Mode, recalls what the resolved playback mode says the slot should show.
    /// </summary>
    public sealed class RecorderService : IDisposable
    {
        private readonly ILog _log;
        private readonly ILightingRepository _repository;
        private readonly PyngClient _pyng;
        private readonly Func<bool> _isAway;
        private readonly Func<IRoomInclusion> _inclusion;
        /// <summary>
        /// Read only when replaying the recorded week; null keeps a thin day on its own recording.
        /// </summary>
        private readonly Func<DayOfWeek?> _donorDay;
        private readonly Func<PlaybackMode> _mode;
        private readonly SimulatedPlaybackSource _simulated;
        /// <summary>
        /// When true, replay picks the previous, current or next slot at random.
        /// </summary>
        private readonly Func<bool> _jitter;
        private readonly Func<bool> _isLicensed;

        /// <summary>
        /// Held for a whole pass, so the thread and outside RunOnce callers never work the
        /// processor or database at once.
        /// </summary>
        private readonly object _passLock = new object();
        /// <summary>
        /// Set by Dispose; it wakes the wait between passes and ends the loop.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly Random _random = new Random();
        /// <summary>
        /// The date the save count belongs to; a record on a later date resets the count before
        /// adding one.
        /// </summary>
        private DateTime _savesDate;
        private int _saves;

        /// <summary>
        /// Every delegate is read on each pass, so a change of mode, inclusion, donor day, jitter or
        /// licence takes effect on the next one.
        /// </summary>
        public RecorderService(ILog log, ILightingRepository repository, PyngClient pyng,
                               Func<bool> isAway, Func<IRoomInclusion> inclusion, Func<DayOfWeek?> donorDay,
                               Func<PlaybackMode> mode, SimulatedPlaybackSource simulated,
                               Func<bool> jitter, Func<bool> isLicensed)
        {
            _log = log;
            _repository = repository;
            _pyng = pyng;
            _isAway = isAway;
            _inclusion = inclusion;
            _donorDay = donorDay;
            _mode = mode;
            _simulated = simulated;
            _jitter = jitter;
            _isLicensed = isLicensed;
        }

        /// <summary>Raised after every pass, with what it did.</summary>
        public event EventHandler<TickEventArgs> Ticked;

        /// <summary>The lighting scenes of the recordable rooms, as last read.</summary>
        public IList<PyngScene> KnownScenes { get; private set; } = new List<PyngScene>();

        public DateTime? LastRecordedAt { get; private set; }

        public DateTime? StartedAt { get; private set; }

        /// <summary>Slots written since local midnight.</summary>
        public int SavesToday
        {
            // A count from an earlier date reads as zero even before the next record resets it.
            get { return _savesDate == DateTime.Today ? _saves : 0; }
        }

        /// <summary>Runs a first pass at once on its own thread, then one at each slot boundary.</summary>
        public void Start()
        {
            StartedAt = DateTime.Now;
            // A background thread does not keep the process alive, and its loop runs the first
            // pass at once rather than at the next boundary.
            new Thread(Run) { IsBackground = true, Name = "HomeAway recorder" }.Start();
        }

        public void Dispose()
        {
            // Only signals the loop: a pass already running finishes, and the thread exits when
            // its wait returns true.
            _stop.Set();
        }

        /// <summary>Reads the rooms and scenes off the processor into <see cref="KnownScenes"/>.</summary>
        public void RefreshScenes()
        {
            IList<PyngRoom> rooms;
            // The rooms are discarded; only the KnownScenes update matters, and a failed read
            // leaves the previous scenes in place.
            ReadCatalogue(out rooms);
        }

        /// <summary>Runs one pass now and raises <see cref="Ticked"/> with its outcome.</summary>
        public TickEventArgs RunOnce()
        {
            return RunOnce(DateTime.Now);
        }

        internal TickEventArgs RunOnce(DateTime now)
        {
            TickEventArgs result;
            lock (_passLock)
            {
                result = Pass(now);
            }

            // The handler runs outside the lock; copying the delegate first means an unsubscribe
            // between the check and the call cannot leave it null.
            var ticked = Ticked;
            if (ticked != null)
            {
                ticked(this, result);
            }
            return result;
        }

        private void Run()
        {
            do
            {
                try
                {
                    RunOnce();
                }
                catch (Exception ex)
                {
                    // Pass catches its own failures after the licence check; this catches what
                    // escapes, such as a throwing licence delegate or Ticked handler, so the
                    // thread keeps going.
                    _log.Exception(ex, "Recording pass failed");
                }
            }
            while (!_stop.WaitOne(UntilNextSlot(DateTime.Now)));
        }

        private static TimeSpan UntilNextSlot(DateTime now)
        {
            // The time left in the current slot: if a slot ends at 10:05, a call at 10:03:20 waits
            // one minute forty seconds.
            return now.Date + SlotIndex.EndOf(SlotIndex.Of(now)) - now;
        }

        private TickEventArgs Pass(DateTime now)
        {
            // Checked first, so an unlicensed pass touches neither the processor nor the database.
            if (!_isLicensed())
            {
                return Outcome(TickOutcome.Skipped, "Not licensed - nothing was recorded or replayed.", now);
            }

            try
            {
                IList<PyngRoom> rooms;
                var scenes = ReadCatalogue(out rooms);
                // Null means a processor read failed; LastError holds the reason.
                if (scenes == null)
                {
                    return Outcome(TickOutcome.Failed, "Could not read the processor: " + _pyng.LastError, now);
                }

                return _isAway() ? Replay(now, rooms) : Record(now, rooms, scenes);
            }
            catch (Exception ex)
            {
                return Outcome(TickOutcome.Failed, "The pass failed: " + ex.GetBaseException().Message, now);
            }
        }

        /// <summary>
        /// The lighting scenes of the recordable rooms, or null when the processor could not be read.
        /// </summary>
        private IList<PyngScene> ReadCatalogue(out IList<PyngRoom> rooms)
        {
            rooms = PyngRooms.Recordable(_pyng.GetRooms());
            // LastError is checked right after each call, so a failed room read stops before
            // scenes are asked for.
            if (_pyng.LastError != null)
            {
                return null;
            }

            var roomIds = new HashSet<int>(rooms.Select(r => r.Id));
            // Keeps only lighting scenes of recordable rooms; the set makes each room check a hash
            // lookup.
            var scenes = _pyng.GetScenes().Where(s => s.IsLighting && roomIds.Contains(s.RoomId)).ToList();
            if (_pyng.LastError != null)
            {
                return null;
            }

            KnownScenes = scenes;
            return scenes;
        }

        private TickEventArgs Record(DateTime now, IList<PyngRoom> rooms, IList<PyngScene> scenes)
        {
            var address = SlotIndex.AddressOf(now);
            var slot = _repository.GetTimeSlot(address.Index, address.Day);
            // A missing slot fails the pass without touching the save count.
            if (slot == null)
            {
                return Outcome(TickOutcome.Failed, "The recording database has no slot for " + address + ".", now);
            }

            var active = PyngScenes.ActivePerRoom(scenes, rooms.Select(r => r.Id));
            // Replaces the slot wholesale, so a room with no active scene leaves no stale record,
            // and an empty list clears the slot.
            _repository.ReplaceSlotRecords(slot.Id,
                active.Select(s => new Record { SceneId = s.Id, RoomId = s.RoomId }).ToList());

            LastRecordedAt = now;
            // Counts writes, not distinct slots: two passes in one slot count twice.
            if (_savesDate != now.Date)
            {
                _savesDate = now.Date;
                _saves = 0;
            }
            _saves++;

            return Outcome(TickOutcome.Succeeded, active.Count == 0
                ? "Recorded " + address + ": no room had an active lighting scene."
                : "Recorded " + address + ": " + Describe(active.Select(s => s.Id), rooms) + ".", now);
        }

        private TickEventArgs Replay(DateTime now, IList<PyngRoom> rooms)
        {
            // With jitter the house replays the slot before, this one or the one after, at random.
            var at = _jitter() ? now.AddMinutes(SlotIndex.SlotMinutes * _random.Next(-1, 2)) : now;
            // Anything other than Simulation or Blended, None and Auto included, falls to the
            // recorded-week branch below.
            var mode = _mode();
            // The address comes from the shifted time, so jitter near midnight can land on the
            // neighbouring day's slot.
            var address = SlotIndex.AddressOf(at);

            IList<SlotRecord> records;
            if (mode == PlaybackMode.Simulation)
            {
                records = _simulated.RecordsAt(at);
            }
            else if (mode == PlaybackMode.Blended)
            {
                records = Recorded(address.Day, address.Index);
                var recordedRooms = new HashSet<int>(records.Select(r => r.RoomId));
                // Simulation fills in only rooms with no record in the slot: with room 3 recorded
                // and rooms 3 and 5 able to simulate, room 3 keeps its recorded scene and room 5
                // gets the simulated one.
                records = records.Concat(_simulated.RecordsAt(at).Where(r => !recordedRooms.Contains(r.RoomId))).ToList();
            }
            else
            {
                // A thin day takes the donor day's recording, so a half-recorded day replays whole.
                var donor = _donorDay();
                var thin = Coverage.Evaluate(_repository.CountFilledSlotsPerDay()).DaysNeedingCopy.Contains(address.Day);
                // The donor replaces the day only when the slot's day is thin and a donor is set;
                // the slot index stays the same.
                address = new SlotAddress(thin && donor.HasValue ? donor.Value : address.Day, address.Index);
                records = Recorded(address.Day, address.Index);
            }

            var scenes = PlaybackPlanner.ScenesToRecall(records, _inclusion());
            // ToList runs every recall, so later scenes are still tried after one fails; the
            // message carries whatever LastError holds after the last call.
            var failed = scenes.Where(id => !_pyng.RecallScene(id)).ToList();
            if (failed.Count > 0)
            {
                // The address reported is the one replayed, after jitter and any donor
                // substitution.
                return Outcome(TickOutcome.Failed, "Could not recall " + failed.Count + " of " + scenes.Count
                    + " scene(s) for " + address + ": " + _pyng.LastError, now);
            }

            return Outcome(TickOutcome.Succeeded, scenes.Count == 0
                ? "Vacation Mode (" + mode + "): nothing to recall for " + address + "."
                : "Vacation Mode (" + mode + ") replayed " + address + ": " + Describe(scenes, rooms) + ".", now);
        }

        private IList<SlotRecord> Recorded(DayOfWeek day, int index)
        {
            // A missing slot replays as nothing rather than failing the pass.
            var slot = _repository.GetTimeSlot(index, day);
            return slot == null
                ? new List<SlotRecord>()
                : slot.Records.Select(r => new SlotRecord(r.RoomId, r.SceneId)).ToList();
        }

        /// <summary>"Kitchen: All On, Bedroom: All Off" - scene and room names where they are known.</summary>
        private string Describe(IEnumerable<int> sceneIds, IList<PyngRoom> rooms)
        {
            return string.Join(", ", sceneIds.Select(id =>
            {
                // Names come from KnownScenes as this pass read them; an id not found there shows
                // as "scene <id>" with no room prefix.
                var scene = KnownScenes.FirstOrDefault(s => s.Id == id);
                var room = scene == null ? null : rooms.FirstOrDefault(r => r.Id == scene.RoomId);
                return (room == null ? "" : room.Name + ": ") + (scene == null ? "scene " + id : scene.Name);
            }));
        }

        private TickEventArgs Outcome(TickOutcome outcome, string message, DateTime at)
        {
            // Failed outcomes are not logged here; they reach callers only through the returned
            // args and Ticked.
            if (outcome != TickOutcome.Failed)
            {
                _log.Event(LogEventLevel.Info, message);
            }
            return new TickEventArgs(outcome, message, at);
        }
    }
}
