using System;
using System.Collections.Generic;
using Sellevan.HomeAway.Engine.Week;

namespace Sellevan.HomeAway.Engine.Playback
{
    /// <summary>
    /// The scenes a simulated, lived-in day would show: each room's "All On" through the lit
    /// evening, its "All Off" otherwise. Both delegates are read on every call.
    /// </summary>
    public sealed class SimulatedPlaybackSource
    {
        private readonly Func<RoomSceneCatalogue> _catalogue;
        private readonly Func<DateTime, SunsetAnchoredDay> _dayFor;

        public SimulatedPlaybackSource(Func<RoomSceneCatalogue> catalogue, Func<DateTime, SunsetAnchoredDay> dayFor)
        {
            _catalogue = catalogue;
            _dayFor = dayFor;
        }

        /// <summary>Rooms lacking an "All On" or "All Off" lighting scene, ascending.</summary>
        public IList<int> RoomsThatCannotSimulate => _catalogue().RoomsThatCannotSimulate;

        /// <summary>One record per room that can simulate, for the moment <paramref name="at"/>.</summary>
        public IList<SlotRecord> RecordsAt(DateTime at) =>
            _catalogue().Records(_dayFor(at.Date).IsLit(at.TimeOfDay));
    }
}
