using System.Collections.Generic;
using System.Linq;

namespace Sellevan.HomeAway.Engine.Troubleshooting
{
    /// <summary>
    /// Everything the troubleshooter found, plus a copy-pasteable version of it.
    ///
    /// <see cref="ReportText"/> is the text an installer pastes into a support
    /// request - the same role the 2016 setup page's copy-to-clipboard TEXTAREA
    /// played. Building it here, once, means the HTML page and the driver's SIMPL
    /// panel can never show different reports.
    /// </summary>
    public sealed class TroubleshootReport
    {
        public TroubleshootReport(IList<CheckResult> checks, string reportText)
        {
            // A null list becomes empty, so the counts below never throw.
            Checks = checks ?? new List<CheckResult>();
            ReportText = reportText;
        }

        /// <summary>Checks in the order they ran, skipped dependents after the failure.</summary>
        public IList<CheckResult> Checks { get; private set; }

        public string ReportText { get; private set; }

        /// <summary>
        /// Counted from Checks, so this always matches the "check(s) failed" line in ReportText.
        /// </summary>
        public int FailureCount => Checks.Count(c => c.Status == CheckStatus.Fail);
        public int WarningCount => Checks.Count(c => c.Status == CheckStatus.Warn);
        /// <summary>
        /// Warnings do not stop AllClear. A coverage Warn on a fresh install still reads as clear.
        /// </summary>
        public bool AllClear => FailureCount == 0;
    }
}
