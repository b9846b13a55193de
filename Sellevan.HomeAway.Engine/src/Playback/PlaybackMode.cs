using Sellevan.HomeAway.Engine.Week;

namespace Sellevan.HomeAway.Engine.Playback
{
    /// <summary>How Vacation Mode fills the house while away.</summary>
    public enum PlaybackMode
    {
        /// <summary>Not chosen, or not resolved yet.</summary>
        None = 0,

        /// <summary>Let <see cref="PlaybackModeSelector"/> choose from the coverage.</summary>
        Auto,

        /// <summary>
        /// Replay the recorded week; thin days take the donor day (<see cref="WeekCoverage.DonorDay"/>).
        /// </summary>
        Hybrid,

        /// <summary>Replay what is recorded, and simulate rooms with nothing recorded.</summary>
        Blended,

        /// <summary>Simulate a day from each room's All On / All Off scenes.</summary>
        Simulation
    }

    /// <summary>Resolves a requested mode against what has been recorded.</summary>
    public static class PlaybackModeSelector
    {
        /// <summary>
        /// None/Auto: Hybrid with a full day, else Blended when anything is recorded, else
        /// Simulation. Hybrid without a full day resolves as Auto; Blended with nothing recorded
        /// is Simulation.
        /// </summary>
        public static PlaybackMode Resolve(PlaybackMode requested, WeekCoverage coverage)
        {
            bool anything = coverage.FilledSlots > 0;
            switch (requested)
            {
                case PlaybackMode.Simulation:
                    return PlaybackMode.Simulation;
                case PlaybackMode.Blended:
                    return anything ? PlaybackMode.Blended : PlaybackMode.Simulation;
                default:
                    if (coverage.CanEnterAwayMode) return PlaybackMode.Hybrid;
                    return anything ? PlaybackMode.Blended : PlaybackMode.Simulation;
            }
        }
    }
}
