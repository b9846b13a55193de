namespace Sellevan.HomeAway.Engine.Troubleshooting
{
    /// <summary>One finding from the troubleshooter.</summary>
    public sealed class CheckResult
    {
        /// <summary>
        /// The values are stored exactly as given. Pass and Skip results are built with a null Fix.
        /// </summary>
        public CheckResult(CheckId id, string title, CheckStatus status, string detail, string fix)
        {
            Id = id;
            Title = title;
            Status = status;
            Detail = detail;
            Fix = fix;
        }

        public CheckId Id { get; private set; }
        public string Title { get; private set; }
        public CheckStatus Status { get; private set; }

        /// <summary>What was observed, in words an installer can quote to support.</summary>
        public string Detail { get; private set; }

        /// <summary>
        /// What to do about it. Null when <see cref="Status"/> needs no action
        /// (<see cref="CheckStatus.Pass"/> or <see cref="CheckStatus.Skip"/>).
        /// </summary>
        public string Fix { get; private set; }
    }
}
