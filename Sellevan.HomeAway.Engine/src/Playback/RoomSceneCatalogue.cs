using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.HomeAway.Engine.Pyng;
using Sellevan.HomeAway.Engine.Week;

namespace Sellevan.HomeAway.Engine.Playback
{
    /// <summary>Each room's "All On" and "All Off" lighting scenes, which simulation recalls.</summary>
    public sealed class RoomSceneCatalogue
    {
        public const string AllOnName = "All On";
        public const string AllOffName = "All Off";

        // Every room seen among the lighting scenes is a key; a missing scene is null.
        private readonly SortedDictionary<int, int?> _allOn = new SortedDictionary<int, int?>();
        private readonly SortedDictionary<int, int?> _allOff = new SortedDictionary<int, int?>();

        /// <summary>
        /// Reads the lighting scenes only; names match ignoring case and surrounding spaces, and
        /// the first match of a room wins. Null gives an empty catalogue.
        /// </summary>
        public static RoomSceneCatalogue Build(IEnumerable<PyngScene> scenes)
        {
            var catalogue = new RoomSceneCatalogue();
            foreach (var scene in scenes ?? Enumerable.Empty<PyngScene>())
            {
                if (scene == null || !scene.IsLighting) continue;
                int room = scene.RoomId;
                if (!catalogue._allOn.ContainsKey(room))
                {
                    catalogue._allOn[room] = null;
                    catalogue._allOff[room] = null;
                }
                string name = (scene.Name ?? string.Empty).Trim();
                if (name.Equals(AllOnName, StringComparison.OrdinalIgnoreCase))
                    catalogue._allOn[room] = catalogue._allOn[room] ?? scene.Id;
                else if (name.Equals(AllOffName, StringComparison.OrdinalIgnoreCase))
                    catalogue._allOff[room] = catalogue._allOff[room] ?? scene.Id;
            }
            return catalogue;
        }

        /// <summary>Rooms lacking "All On" or "All Off", ascending.</summary>
        internal IList<int> RoomsThatCannotSimulate =>
            _allOn.Keys.Where(r => _allOn[r] == null || _allOff[r] == null).ToList();

        /// <summary>Each room that can simulate with its "All On" (lit) or "All Off" scene, by room.</summary>
        internal IList<SlotRecord> Records(bool lit) => _allOn.Keys
            .Where(r => _allOn[r] != null && _allOff[r] != null)
            .Select(r => new SlotRecord(r, (lit ? _allOn[r] : _allOff[r]).Value))
            .ToList();
    }
}
