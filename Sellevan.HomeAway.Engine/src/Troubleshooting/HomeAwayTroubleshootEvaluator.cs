using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Sellevan.HomeAway.Engine.Playback;
using Sellevan.HomeAway.Engine.Week;

namespace Sellevan.HomeAway.Engine.Troubleshooting
{
    /// <summary>
    /// Turns a probe's observations into a findings report.
    /// </summary>
    /// <remarks>
    /// 2016 kept this as an uncompiled Crestron tree
    /// (*Archive/2016source/HomeAwayV16-TroubleShooter*) and decided hidden settings
    /// from whichever variable happened to be declared, so <c>AwayInterval1</c>
    /// being the highest declared setting has been summarised as INVALID since
    /// before the last release. The checks are unchanged
    /// in this replacement; the evaluator now runs where its failures can be shown.
    /// </remarks>
    public static class HomeAwayTroubleshootEvaluator
    {
        /// <summary>
        /// A reading older than this is reported as a recorder that has silently
        /// stopped, which is the failure mode that leaves a house playing from a
        /// schedule that finished days ago. Two 5-minute cadences plus a minute of
        /// jitter, so one delayed tick is never reported as a stall.
        /// </summary>
        public static readonly TimeSpan RecordingStaleAfter = TimeSpan.FromMinutes(11);

        // Dependency order: every later check assumes the earlier ones passed, so
        // the first failure is the one to fix and the rest are skipped rather than
        // reported as noise.
        private static readonly CheckId[] Chain =
        {
            CheckId.ProcessorApi,
            CheckId.Credentials,
            CheckId.Rooms,
            CheckId.Scenes,
            CheckId.Database,
            CheckId.Seed,
            CheckId.Recording,
            CheckId.Coverage,
        };

        /// <exception cref="ArgumentNullException"><paramref name="probe"/> is null.</exception>
        public static TroubleshootReport Build(ProbeResults probe)
        {
            // Each check below that fails stops the chain through Finish. Licence is not in Chain,
            // so an unlicensed system still runs every other check.
            if (probe == null) throw new ArgumentNullException(nameof(probe));

            var results = new List<CheckResult>();

            // Licence only reports. Its result also changes the later Recording check to Skip.
            results.Add(probe.Licensed
                ? Pass(CheckId.Licence, "Licence", "Licensed.")
                : Fail(CheckId.Licence, "Licence", "No valid licence.",
                    "Enter a licence key on the driver's setup page. Until then the driver "
                    + "doesn't record, Vacation Mode can't start, and the programmable actions "
                    + "and A/V events don't run."));

            if (!probe.ApiReachable)
            {
                results.Add(Fail(
                    CheckId.ProcessorApi, "Processor web API",
                    $"No response{Because(probe.ApiError)}.",
                    "The driver reads rooms and scenes from this processor's own web API. Check it "
                    + "is enabled under Settings > System Control Options > Web API Settings."));
                // Finish marks every later entry in Chain as skipped, so the report still lists
                // each check once.
                return Finish(results, CheckId.ProcessorApi, probe);
            }
            results.Add(Pass(CheckId.ProcessorApi, "Processor web API", "Responded."));

            if (!probe.CredentialsAccepted)
            {
                results.Add(Fail(
                    CheckId.Credentials, "API authentication", "Login was rejected.",
                    "The processor's web API auth token has changed or the API is not enabled. "
                    + "Re-check Settings > System Control Options > Web API Settings, then reload the driver."));
                return Finish(results, CheckId.Credentials, probe);
            }
            results.Add(Pass(CheckId.Credentials, "API authentication", "Accepted."));

            if (probe.RoomCount <= 0)
            {
                results.Add(Fail(
                    CheckId.Rooms, "Rooms", "The API reported no rooms.",
                    "Add rooms to the Crestron Home configuration. With no rooms there is nothing to record."));
                return Finish(results, CheckId.Rooms, probe);
            }
            // Rooms can be present while all of them are excluded. Either way there is nothing to
            // record, so both cases fail the same check.
            if (probe.ParticipatingRoomCount <= 0)
            {
                results.Add(Fail(
                    CheckId.Rooms, "Rooms",
                    $"{probe.RoomCount} room(s) found, but none are taking part.",
                    "Every room has been switched off on the Rooms tab. Switch at least one back on, "
                    + "or Away mode will recall nothing."));
                return Finish(results, CheckId.Rooms, probe);
            }
            results.Add(Pass(CheckId.Rooms, "Rooms",
                $"{probe.ParticipatingRoomCount} of {probe.RoomCount} room(s) taking part."));

            if (probe.SceneCount <= 0)
            {
                results.Add(Fail(
                    CheckId.Scenes, "Scenes", "The API reported no scenes.",
                    "This driver records and replays SCENES, not individual loads. Create lighting "
                    + "scenes in the rooms you want simulated."));
                return Finish(results, CheckId.Scenes, probe);
            }
            results.Add(Pass(CheckId.Scenes, "Scenes", $"{probe.SceneCount} scene(s) available."));

            // The Detail text tells "missing" apart from "read-only", while both share one Fix.
            if (!probe.DatabasePresent || !probe.DatabaseWritable)
            {
                results.Add(Fail(
                    CheckId.Database, "Recording database",
                    $"{(probe.DatabasePresent ? "Present but not writable" : "Not present")}" +
                    $"{Because(probe.DatabaseError)}. Path: {probe.DatabasePath ?? "(unknown)"}",
                    "The driver stores the recorded week on the processor's filesystem. Check free "
                    + "space and that the path above exists."));
                return Finish(results, CheckId.Database, probe);
            }
            results.Add(Pass(CheckId.Database, "Recording database", "Present and writable."));

            // Anything other than exactly 2016 fails, whether rows are missing or extra.
            if (probe.SeededSlotCount != SlotIndex.SlotsPerWeek)
            {
                results.Add(Fail(
                    CheckId.Seed, "Database seeding",
                    $"Expected {SlotIndex.SlotsPerWeek} time slots, found {probe.SeededSlotCount}.",
                    "The slot table is incomplete, so parts of the week can never be recorded or "
                    + "replayed. Delete the database file and reload the driver to have it rebuilt."));
                return Finish(results, CheckId.Seed, probe);
            }
            results.Add(Pass(CheckId.Seed, "Database seeding",
                $"{SlotIndex.SlotsPerWeek} time slots present."));

            // Recording and Coverage never end the chain. Both always run once seeding has passed.
            results.Add(EvaluateRecording(probe));
            results.Add(EvaluateCoverage(probe));

            return new TroubleshootReport(results, BuildReportText(results, probe));
        }

        private static CheckResult EvaluateRecording(ProbeResults probe)
        {
            if (!probe.Licensed)
            {
                return new CheckResult(
                    CheckId.Recording, "Recording", CheckStatus.Skip,
                    "Not recording - the driver is not licensed.", null);
            }
            // Away mode is checked before staleness on purpose. Otherwise the deliberate pause
            // would look like a stalled recorder.
            if (probe.AwayModeActive)
            {
                return new CheckResult(
                    CheckId.Recording, "Recording", CheckStatus.Warn,
                    "Paused - Away mode is running.",
                    "This is normal. The driver replays the recorded week while away and does not "
                    + "record over it. Set the system back to Home to resume recording.");
            }

            var last = probe.LastRecordedAt;
            if (last == null)
            {
                // A healthy driver records at load and then on the 5-minute divisions, so
                // a brand-new week makes this the correct reading for up to five minutes.
                // Judge the recorder by ITS uptime, not by absence alone: the database is
                // a file that outlives the driver, so "nothing recorded yet" is normal on
                // day one and a failure on day twelve - and only the recorder's start
                // tells those apart.
                return EvaluateFirstTick(probe);
            }

            // A negative age from clock skew is clamped to 0 in Describe. Because it is below the
            // threshold, it passes.
            TimeSpan age = probe.Now - last.Value;
            string lastText = last.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            // Strictly greater than 11 min, so a reading exactly 11 min old still passes.
            if (age > RecordingStaleAfter)
            {
                return Fail(
                    CheckId.Recording, "Recording",
                    $"Last recorded {Describe(age)} ago ({lastText}).",
                    "The 5-minute recorder has stopped. Check the Activity tab, then reload the driver.");
            }
            return Pass(CheckId.Recording, "Recording",
                $"Last recorded {Describe(age)} ago ({lastText}).");
        }

        private static CheckResult EvaluateFirstTick(ProbeResults probe)
        {
            if (probe.RecorderStartedAt == null)
                return Fail(
                    CheckId.Recording, "Recording", "The recorder has not started.",
                    "The recorder starts once the driver has loaded. Reload the driver, and if "
                    + "this persists check the console log for a startup error.");

            TimeSpan uptime = probe.Now - probe.RecorderStartedAt.Value;
            // Uses the same 11-minute window as staleness, so a first tick is allowed the same
            // slack as any later tick.
            if (uptime <= RecordingStaleAfter)
                // A fresh system legitimately shows an empty week, and the database
                // may already hold recordings - a driver that stops is unloaded but
                // its file stays. Say what is there instead of implying nothing is.
                return Pass(CheckId.Recording, "Recording",
                    $"Waiting for the first recording since the driver loaded {Describe(uptime)} ago. "
                    + "It is due within 5 minutes." + AlreadyHeld(probe));

            return Fail(
                CheckId.Recording, "Recording",
                $"Nothing recorded since the driver loaded {Describe(uptime)} ago."
                + AlreadyHeld(probe),
                "The recorder runs every 5 minutes but none of its runs has written a slot. "
                + "The Activity tab shows what each run reported.");
        }

        private static string AlreadyHeld(ProbeResults probe)
        {
            var c = probe.Coverage;
            // Nothing is appended when nothing is recorded, so the sentence only appears when it
            // adds information.
            if (c == null || c.FilledSlots == 0) return string.Empty;
            return $" The database already holds {c.FilledSlots} recorded slots " +
                   $"({c.Percent}% of the week).";
        }

        private static CheckResult EvaluateCoverage(ProbeResults probe)
        {
            var c = probe.Coverage;
            if (c == null) return new CheckResult(CheckId.Coverage, "Data coverage", CheckStatus.Skip, "Coverage was not measured.", null);

            string summary = $"{c.Percent}% of the week recorded ({c.FilledSlots} of {c.TotalSlots} slots).";
            // 0.80 × 100 gives 80, which is shown as the percent each day must reach.
            int required = (int) (100 * Coverage.MinimumFillRatio);

            // Away mode CAN start before a single day is recorded: the driver
            // simulates instead, and says so. So this is never Fail - failing here
            // would paint every fresh install as broken. It is Warn, with advice
            // that matches what Vacation Mode will actually do.
            if (!c.CanEnterAwayMode)
            {
                // The wording follows whatever PlaybackModeSelector would actually choose, so the
                // advice cannot contradict the playback.
                string intent = PlaybackModeSelector.Resolve(PlaybackMode.Auto, c) == PlaybackMode.Blended
                    ? "replay what has been recorded and simulate the rest"
                    : "simulate a plausible day from each room's All On / All Off scenes";
                return new CheckResult(
                    CheckId.Coverage, "Data coverage", CheckStatus.Warn,
                    $"{summary} No day reaches {required}% yet, so Vacation Mode would {intent}.",
                    $"Nothing needs fixing. Leave the driver running: once one day reaches "
                    + $"{required}%, which takes about a day of normal use, Vacation Mode "
                    + "replays this house's own week. Best day so far: "
                    + $"{c.RichestDay.Day} at {c.RichestDay.Percent}%.");
            }

            // Not null here. CanEnterAwayMode guarantees at least one sufficient day.
            DayCoverage donor = c.DonorDay;
            IList<DayOfWeek> needing = c.DaysNeedingCopy;
            string detail = $"{summary} Ready: {donor.Day} is complete at {donor.Percent}%.";
            if (needing.Count > 0)
            {
                detail += $" {donor.Day} stands in for {needing.Count} thin " +
                          "day(s) while Vacation Mode runs. " +
                          "Nothing recorded is overwritten.";
            }

            return Pass(CheckId.Coverage, "Data coverage", detail);
        }

        private static TroubleshootReport Finish(List<CheckResult> results, CheckId failedAt, ProbeResults probe)
        {
            // Everything after the failure would run on unproven ground.
            int from = Array.IndexOf(Chain, failedAt);
            // If failedAt is not in Chain, IndexOf returns −1 and every Chain entry is added as
            // skipped.
            for (int i = from + 1; i < Chain.Length; i++)
            {
                results.Add(new CheckResult(
                    Chain[i], TitleOf(Chain[i]), CheckStatus.Skip,
                    $"Not checked - {TitleOf(failedAt)} failed first.", null));
            }
            return new TroubleshootReport(results,
                BuildReportText(results, probe));
        }

        /// <summary>
        /// The text an installer copies out when asking for help - the same role the
        /// 2016 setup page's TEXTAREA played, built here so the HTML page and the
        /// driver's SIMPL panel can never disagree about what the week looks like.
        /// </summary>
        private static string BuildReportText(IList<CheckResult> results, ProbeResults probe)
        {
            var text = new StringBuilder();
            text.AppendLine("Vacation Lighting Scheduler - troubleshooter report");
            text.AppendLine(probe.Now
                .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            text.AppendLine();

            foreach (var check in results)
            {
                // The status is padded to four characters, so the text after it lines up in a
                // column.
                text.AppendLine($"[{check.Status.ToString().ToUpperInvariant().PadRight(4)}] " +
                                $"{check.Title}: {check.Detail}");
                if (!string.IsNullOrEmpty(check.Fix))
                    text.AppendLine($"       Fix: {check.Fix}");
            }

            text.AppendLine();
            text.AppendLine($"Database: {probe.DatabasePath ?? "(unknown)"}");
            text.AppendLine($"Rooms: {probe.ParticipatingRoomCount} of {probe.RoomCount} taking part; scenes: {probe.SceneCount}");
            text.AppendLine($"Mode: {(probe.AwayModeActive ? "Away" : "Home")}");
            if (probe.Coverage != null)
            {
                text.AppendLine($"Coverage: {probe.Coverage.Percent}% overall");
                // Days come out Sunday first, in the order WeekCoverage sorted them.
                foreach (var day in probe.Coverage.Days)
                    text.AppendLine($"  {day.Day,-10}{day.Percent,3}%  " +
                                    $"{day.FilledSlots}/{day.TotalSlots}" +
                                    (day.IsSufficient ? "  (sufficient)" : string.Empty));
            }

            // Warnings and skips do not count. This matches TroubleshootReport.AllClear.
            int failures = results.Count(c => c.Status == CheckStatus.Fail);
            text.AppendLine();
            text.AppendLine(failures == 0
                ? "All checks passed."
                : $"{failures} check(s) failed.");
            return text.ToString();
        }

        private static string TitleOf(CheckId id)
        {
            switch (id)
            {
                case CheckId.Licence: return "Licence";
                case CheckId.ProcessorApi: return "Processor web API";
                case CheckId.Credentials: return "API authentication";
                case CheckId.Rooms: return "Rooms";
                case CheckId.Scenes: return "Scenes";
                case CheckId.Database: return "Recording database";
                case CheckId.Seed: return "Database seeding";
                case CheckId.Recording: return "Recording";
                case CheckId.Coverage: return "Data coverage";
                // The enum name is the fallback for ids with no title.
                default: return id.ToString();
            }
        }

        private static string Because(string error) =>
            string.IsNullOrEmpty(error) ? string.Empty : $" ({error})";

        /// <summary>
        /// Only the leading units are shown. 90 s gives "1 min", 3700 s gives "1h 1m", and 26 h
        /// gives "1d 2h".
        /// </summary>
        private static string Describe(TimeSpan age)
        {
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age.TotalMinutes < 1) return $"{(int) age.TotalSeconds}s";
            if (age.TotalHours < 1) return $"{(int) age.TotalMinutes} min";
            if (age.TotalDays < 1) return $"{(int) age.TotalHours}h {age.Minutes}m";
            return $"{(int) age.TotalDays}d {age.Hours}h";
        }

        private static CheckResult Pass(CheckId id, string title, string detail) =>
            new CheckResult(id, title, CheckStatus.Pass, detail, null);

        private static CheckResult Fail(CheckId id, string title, string detail, string fix) =>
            new CheckResult(id, title, CheckStatus.Fail, detail, fix);
    }
}
