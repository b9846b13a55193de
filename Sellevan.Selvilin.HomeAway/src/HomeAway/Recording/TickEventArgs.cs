/*
 * Carries the outcome, message and time of one recording pass to event subscribers; the
 * constructor sets all three, and other code can only read them.
 */
using System;

namespace Sellevan.Selvilin.HomeAway.Recording
{
    /// <summary>
    /// The outcome of one recording pass.
    /// </summary>
    public class TickEventArgs : EventArgs
    {
        public TickEventArgs(TickOutcome outcome, string message, DateTime at)
        {
            Outcome = outcome;
            Message = message;
            At = at;
        }

        public TickOutcome Outcome { get; private set; }
        public string Message { get; private set; }
        public DateTime At { get; private set; }
    }
}
