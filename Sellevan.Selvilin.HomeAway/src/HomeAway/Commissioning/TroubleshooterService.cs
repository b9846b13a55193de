/*
 * Gathers diagnostic facts about the processor API and the recording database into a ProbeResults,
 * which Run hands to HomeAwayTroubleshootEvaluator to build the report. Probe reads the settings
 * and the injected state readers, then checks the API and then the database. Each check catches
 * its own exceptions and writes the error onto the result, so a failure in one area does not stop
 * the other from being checked. The delegates are invoked on every probe, so each run reflects the
 * current state rather than values captured at construction.
 */
using System;
using System.Linq;
using Crestron.SimplSharp.CrestronIO;
using Sellevan.Selvilin.HomeAway.Data;
using Sellevan.Selvilin.HomeAway.Pyng;
using Sellevan.HomeAway.Engine.Pyng;
using Sellevan.HomeAway.Engine.Troubleshooting;
using Sellevan.HomeAway.Engine.Week;
using Mono.Data.Sqlite;

namespace Sellevan.Selvilin.HomeAway.Commissioning
{
    /// <summary>
    /// Probes the processor API and the recording database and builds a troubleshooting report.
    /// </summary>
    public sealed class TroubleshooterService
    {
        private readonly ILightingRepository _repository;
        private readonly PyngClient _pyng;
        private readonly Func<HomeAwaySettings> _settings;
        private readonly Func<bool> _isLicensed;
        private readonly Func<DateTime?> _lastRecordedAt;
        private readonly Func<DateTime?> _recorderStartedAt;

        public TroubleshooterService(ILightingRepository repository, PyngClient pyng,
                                     Func<HomeAwaySettings> settings, Func<bool> isLicensed,
                                     Func<DateTime?> lastRecordedAt, Func<DateTime?> recorderStartedAt)
        {
            _repository = repository;
            _pyng = pyng;
            _settings = settings;
            _isLicensed = isLicensed;
            _lastRecordedAt = lastRecordedAt;
            _recorderStartedAt = recorderStartedAt;
        }

        /// <summary>Builds the report. Blocking; call off the main thread.</summary>
        public TroubleshootReport Run()
        {
            return HomeAwayTroubleshootEvaluator.Build(Probe());
        }

        public ProbeResults Probe()
        {
            // A null settings object is replaced with defaults, so AwayModeActive and IsIncluded
            // can still be read.
            var settings = _settings() ?? new HomeAwaySettings();
            var probe = new ProbeResults
            {
                Now = DateTime.Now,
                Licensed = Safely(_isLicensed, false),
                AwayModeActive = settings.AwayModeActive,
                DatabasePath = SqLiteBaseRepository.DbFile,
                LastRecordedAt = Safely(_lastRecordedAt, null),
                RecorderStartedAt = Safely(_recorderStartedAt, null)
            };

            ProbeProcessorApi(probe, settings);
            ProbeDatabase(probe);
            return probe;
        }

        private void ProbeProcessorApi(ProbeResults probe, HomeAwaySettings settings)
        {
            try
            {
                probe.CredentialsAccepted = _pyng.Login();
                // Anything other than a transport failure means the processor was reached at all.
                probe.ApiReachable = probe.CredentialsAccepted || !LooksLikeTransportFailure(_pyng.LastError);
                probe.ApiError = _pyng.LastError;

                // Rooms and scenes are only queried after a successful login; otherwise their
                // counts keep their defaults.
                if (!probe.CredentialsAccepted)
                {
                    return;
                }

                var rooms = _pyng.GetRooms();
                probe.RoomCount = rooms.Count;
                var recordable = PyngRooms.Recordable(rooms);
                // A room is counted as participating only if PyngRooms.Recordable keeps it and the
                // settings include its id.
                probe.ParticipatingRoomCount = recordable.Count(r => settings.IsIncluded(r.Id));
                probe.SceneCount = _pyng.GetScenes().Count;
            }
            catch (Exception ex)
            {
                // An exception here marks the API unreachable even if login had succeeded, and
                // replaces any login error with the innermost exception message.
                probe.ApiReachable = false;
                probe.ApiError = ex.GetBaseException().Message;
            }
        }

        private void ProbeDatabase(ProbeResults probe)
        {
            try
            {
                probe.DatabasePresent = File.Exists(SqLiteBaseRepository.DbFile);
                // Any initialisation error is recorded first. The write check's error only fills
                // in when none was recorded, so the earlier cause is kept.
                probe.DatabaseError = SqLiteBaseRepository.LastInitialisationError;

                if (!probe.DatabasePresent)
                {
                    // Without the database file, writability, the slot count and coverage are left
                    // at their defaults.
                    return;
                }

                string writeError;
                probe.DatabaseWritable = TryWrite(out writeError);
                if (!probe.DatabaseWritable && probe.DatabaseError == null)
                {
                    probe.DatabaseError = writeError;
                }

                probe.SeededSlotCount = _repository.CountTimeSlots();
                // Coverage is computed from the repository's per-day filled-slot counts.
                probe.Coverage = Coverage.Evaluate(_repository.CountFilledSlotsPerDay());
            }
            catch (Exception ex)
            {
                probe.DatabaseError = ex.GetBaseException().Message;
                probe.DatabaseWritable = false;
            }
        }

        /// <summary>
        /// Returns true only if a connection opens, a transaction begins and the CREATE TABLE
        /// statement runs. On any exception it returns false and puts the innermost message in
        /// error.
        /// </summary>
        private static bool TryWrite(out string error)
        {
            error = null;
            try
            {
                using (var connection = SqLiteBaseRepository.SimpleDbConnection())
                {
                    connection.Open();
                    // Schema change in a rolled-back transaction, so the check leaves no trace behind.
                    using (var transaction = connection.BeginTransaction())
                    {
                        Sql.Execute(connection, transaction,
                            "CREATE TABLE IF NOT EXISTS _WriteProbe (Id integer primary key)", null);
                        transaction.Rollback();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// An empty or null error counts as a transport failure. Otherwise an error counts as one
        /// only if it contains neither "HTTP " nor "auth key", ignoring case.
        /// </summary>
        private static bool LooksLikeTransportFailure(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                return true;
            }
            return error.IndexOf("HTTP ", StringComparison.OrdinalIgnoreCase) < 0 &&
                   error.IndexOf("auth key", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Any exception from read, of any type, yields the fallback.
        /// </summary>
        private static T Safely<T>(Func<T> read, T fallback)
        {
            try
            {
                return read();
            }
            catch
            {
                return fallback;
            }
        }
    }
}
