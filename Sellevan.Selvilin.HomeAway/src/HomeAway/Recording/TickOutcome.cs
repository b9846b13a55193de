namespace Sellevan.Selvilin.HomeAway.Recording
{
    /// <summary>
    /// How one recording pass ended.
    /// </summary>
    public enum TickOutcome
    {
        Succeeded,
        /// <summary>Nothing was recorded or recalled, on purpose (e.g. the driver is not licensed).</summary>
        Skipped,
        /// <summary>The processor or the database could not be used; the message says why.</summary>
        Failed
    }
}
