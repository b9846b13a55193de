using System.Collections.Generic;
using System.Linq;

namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>
    /// Which rooms take part in Vacation Mode, held as the set of rooms left out.
    /// </summary>
    public sealed class RoomInclusionSet : IRoomInclusion
    {
        private readonly HashSet<int> _excluded;

        public RoomInclusionSet(IEnumerable<int> excludedRoomIds)
        {
            // A null list means no room is left out. Copying into a set removes duplicates and
            // keeps later changes to the caller's sequence from reaching it.
            _excluded = excludedRoomIds == null ? new HashSet<int>() : new HashSet<int>(excludedRoomIds);
        }

        /// <summary>Every room takes part.</summary>
        public static RoomInclusionSet All() => new RoomInclusionSet(null);

        /// <summary>
        /// A room id that was never seen counts as included. Only ids listed as excluded are left
        /// out.
        /// </summary>
        public bool IsIncluded(int roomId) => !_excluded.Contains(roomId);

        /// <summary>The rooms left out, in ascending order.</summary>
        public IList<int> ExcludedRoomIds => _excluded.OrderBy(id => id).ToList();
    }
}
