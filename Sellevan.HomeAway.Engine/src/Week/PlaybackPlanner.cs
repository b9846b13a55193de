using System;
using System.Collections.Generic;

namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>Decides what Vacation Mode recalls for a slot.</summary>
    public static class PlaybackPlanner
    {
        /// <summary>
        /// The scenes to recall for a slot's records: those of included rooms only,
        /// each once, in the order the records list them.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="inclusion"/> is null.</exception>
        public static IList<int> ScenesToRecall(IEnumerable<SlotRecord> records, IRoomInclusion inclusion)
        {
            // A missing inclusion policy throws. Missing records mean an empty slot and give an
            // empty list.
            if (inclusion == null) throw new ArgumentNullException(nameof(inclusion));
            if (records == null) return new List<int>();

            var seen = new HashSet<int>();
            var scenes = new List<int>();
            foreach (var record in records)
            {
                // Null records and excluded rooms are dropped. seen.Add fails for repeats, so a
                // scene shared by two rooms is recalled once, at its first position.
                if (record != null && inclusion.IsIncluded(record.RoomId) && seen.Add(record.SceneId))
                    scenes.Add(record.SceneId);
            }
            return scenes;
        }
    }
}
