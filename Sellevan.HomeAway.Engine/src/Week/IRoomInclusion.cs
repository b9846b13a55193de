namespace Sellevan.HomeAway.Engine.Week
{
    /// <summary>Which rooms take part in Vacation Mode.</summary>
    public interface IRoomInclusion
    {
        bool IsIncluded(int roomId);
    }
}
