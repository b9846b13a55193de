namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>One room's scene recorded in a slot.</summary>
    public sealed class SlotRecord
    {
        /// <summary>
        /// Stores only the ids. Whether a room takes part is decided later, by PlaybackPlanner.
        /// </summary>
        public SlotRecord(int roomId, int sceneId)
        {
            RoomId = roomId;
            SceneId = sceneId;
        }

        public int RoomId { get; private set; }

        public int SceneId { get; private set; }
    }
}
