namespace Sellevan.HomeAway.Engine.Troubleshooting
{
    /// <summary>The troubleshooter's checks, in the order they are reported.</summary>
    public enum CheckId
    {
        Licence,
        ProcessorApi,
        Credentials,
        Rooms,
        Scenes,
        Database,
        Seed,
        Recording,
        Coverage
    }

    /// <summary>The outcome of one check.</summary>
    public enum CheckStatus
    {
        Pass,
        Warn,
        Fail,
        /// <summary>Not run, because a check it depends on failed first.</summary>
        Skip
    }
}
