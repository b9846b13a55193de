using System;
using Sellevan.HomeAway.Engine.Week;

namespace Sellevan.HomeAway.Engine.Troubleshooting
{
    /// <summary>
    /// Raw observations from one run of the troubleshooter, gathered BEFORE any
    /// judgement is applied.
    ///
    /// Split in two on purpose: the probe does the I/O (HTTP login, database create,
    /// row counts) and can only run on the appliance, but every judgement made from
    /// its output is in <see cref="HomeAwayTroubleshootEvaluator"/>, which runs with
    /// no network and no filesystem - the same split <see cref="Week.Coverage"/> has.
    /// </summary>
    public sealed class ProbeResults
    {
        /// <summary>Processor clock at the moment of the probe.</summary>
        public DateTime Now { get; set; }

        /// <summary>
        /// When false, the Licence check fails and Recording is skipped, but the chain still
        /// continues.
        /// </summary>
        public bool Licensed { get; set; }

        public bool ApiReachable { get; set; }

        /// <summary>What the probe saw, for the report. Null when it succeeded.</summary>
        public string ApiError { get; set; }

        public bool CredentialsAccepted { get; set; }

        /// <summary>
        /// Zero or less fails the Rooms check before ParticipatingRoomCount is looked at.
        /// </summary>
        public int RoomCount { get; set; }

        /// <summary>Rooms recorded and recalled during Vacation Mode.</summary>
        public int ParticipatingRoomCount { get; set; }

        /// <summary>
        /// Zero or less fails the Scenes check, and every later check in Chain is skipped.
        /// </summary>
        public int SceneCount { get; set; }

        public string DatabasePath { get; set; }

        public bool DatabasePresent { get; set; }

        public bool DatabaseWritable { get; set; }

        public string DatabaseError { get; set; }

        /// <summary>Slots present in the database; a complete week is 2016.</summary>
        public int SeededSlotCount { get; set; }

        /// <summary>
        /// Most recent recording in the database, or null when nothing has been
        /// recorded yet. This - not a clock - is how the recorder is judged alive:
        /// a processor that comes back after a fortnight must not flag a recorder
        /// that is about to run as failed.
        /// </summary>
        public DateTime? LastRecordedAt { get; set; }

        /// <summary>
        /// When the recorder started, or null if it has never run. A fresh install
        /// legitimately has an empty database for up to one cadence interval, so
        /// "nothing recorded" reads differently from "nothing recorded and it has
        /// been ticking for an hour".
        /// </summary>
        public DateTime? RecorderStartedAt { get; set; }

        /// <summary>
        /// When true, the Recording check reports a Warn instead of judging how old the last
        /// recording is.
        /// </summary>
        public bool AwayModeActive { get; set; }

        /// <summary>
        /// Slot count by weekday, or null when coverage was not measured. Empty days
        /// are meaningful: an installer needs to see which day failed to fill, not
        /// only that one did. Coverage keeps the
        /// <see cref="Week.DayCoverage.FilledSlots"/> definition so a busy day cannot
        /// look ready too early.
        /// </summary>
        public WeekCoverage Coverage { get; set; }
    }
}
