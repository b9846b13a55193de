using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Sellevan.Selvilin.Health;
using Sellevan.Selvilin.HomeAway.Cws;
using Sellevan.Selvilin.HomeAway.Commissioning;
using Sellevan.Selvilin.HomeAway.Data;
using Sellevan.Selvilin.HomeAway.Licensing;
using Sellevan.Selvilin.HomeAway.Pyng;
using Sellevan.Selvilin.HomeAway.Recording;
using Sellevan.Selvilin.HomeAway.Startup;
using Sellevan.Selvilin.HomeAway.Ui;
using Sellevan.Crestron.Cws;
using Sellevan.HomeAway.Engine.Events;
using Sellevan.HomeAway.Engine.Playback;
using Sellevan.HomeAway.Engine.Pyng;
using Sellevan.HomeAway.Engine.Troubleshooting;
using Sellevan.HomeAway.Engine.Week;
using Sellevan.Logging.Abstractions;
using EventLogEntry = Sellevan.Selvilin.HomeAway.Commissioning.EventLogEntry;

namespace Sellevan.Selvilin.HomeAway
{
    /// <summary>
    /// HomeAway driver entity.
    ///
    /// It records which scene the house is running on a five-minute cycle, and while the system is in
    /// away mode it replays those recordings so the house looks lived in. It also raises the same
    /// AM/PM events as the calendar driver, so a processor programmed for year-round A/V still works
    /// when a HomeAway driver is present instead.
    ///
    /// Everything persistent is SQLite; Crestron Home's own config database never sees the recording.
    /// </summary>
    public class HomeAwayEntity : ReflectedAttributeDriverEntity, ICommissioningHost, IHealthSource
    {
        private readonly ILog _log;
        private readonly LicenceManager _licence;
        private ProductWrapperManager _productWrapper;
        /// <summary>
        /// Set as soon as a key is handed to the licence manager, whether or not it was accepted,
        /// so a later configuration apply does not queue another background restore.
        /// </summary>
        private bool _licenceInitialized;
        /// <summary>
        /// The key that last came back licensed, or null. The Licence step skips revalidation only
        /// while this matches the submitted key and the licence is still active.
        /// </summary>
        private string _validatedLicenceKey;
        private readonly string _uiFilePath;
        private readonly HomeAwaySettings _settings;
        private readonly ILightingRepository _repository;
        private readonly PyngClient _pyng;
        private readonly RecorderService _recorder;
        private readonly DailyEventService _dailyEvents;
        private bool _checkingData;

        /// <summary>
        /// The last reachability verdict reported to the log, so a connection or drop appears once
        /// instead of on every five-minute cycle.
        /// </summary>
        private bool _lastKnownApiConnected;

        /// <summary>
        /// The recorded day that stands in for thin days while away mode replays the week.
        /// </summary>
        private DayOfWeek? _donorDay;

        /// <summary>
        /// The synthetic playback source used in <see cref="PlaybackMode.Simulation"/> and as the
        /// fallback for rooms with nothing recorded in <see cref="PlaybackMode.Blended"/>.
        /// </summary>
        private SimulatedPlaybackSource _simulated;

        /// <summary>
        /// The platform cancels a driver load it thinks has stalled - the "FAILED TO LOAD UI PACKAGE ...
        /// cancelled by the driver framework" error - so anything that might block has to stay well
        /// inside it, and this is the alarm that says when construction stopped doing so.
        /// </summary>
        private const int ConstructionBudgetMs = 20000;

        /// <summary>
        /// Crestron Home gives a driver only a few seconds in which to stop, and stops it regardless -
        /// so the teardown is timed here, where a stall can be named, rather than left for the processor
        /// to report as a system fault.
        /// </summary>
        private const int DisposeBudgetMs = 8000;

        /// <summary>
        /// No single teardown step may spend longer than this.
        /// </summary>
        private const int MaxStepMs = 1200;

        #region Per-room include properties

        /// <summary>
        /// One include/exclude property per recordable room, exactly as the HomeLogic driver does it.
        ///
        /// Each property is a switch on the panel: on means that room records and replays in Vacation
        /// Mode, off means the driver simulates a day for it instead. Built dynamically because the room
        /// list comes off the processor rather than being something the driver can know at compile time.
        /// </summary>
        private const string RoomStatePrefix = "roomState";

        private const string RoomStatusTextPrefix = "roomStatusText";

        private readonly HashSet<int> _registeredRooms = new HashSet<int>();
        private readonly object _roomsLock = new object();
        /// <summary>
        /// Replaced as a whole under _roomsLock and never changed in place, so a copy taken under
        /// the lock stays consistent.
        /// </summary>
        private IList<PyngRoom> _rooms = new List<PyngRoom>();

        #endregion

        /// <summary>
        /// The route every HomeAway driver serves under, relative to <c>cws/&lt;instanceId&gt;/</c>.
        /// The trailing slash is what stops <c>…/SELLEVAN.HomeAway</c> matching a newer driver's route.
        /// </summary>
        private const string RoutePrefix = "SELLEVAN.HomeAway/2/";

        /// <summary>
        /// Shared by every instance in the process, and locked on itself. The ordinal comparer
        /// means ids that differ only in case count as different.
        /// </summary>
        private static readonly HashSet<string> ClaimedInstanceIds = new HashSet<string>(StringComparer.Ordinal);

        private readonly EventLogBuffer _eventLog = new EventLogBuffer();
        private readonly DateTime _startedUtc = DateTime.UtcNow;

        /// <summary>
        /// This instance's Crestron Web Server controller, which serves the commissioning API and, on
        /// newer drivers, the single-page commissioning UI. Null only if it failed to start.
        /// </summary>
        private CwsController _cws;

        /// <summary>The driver's own URL tree, on every driver.</summary>
        private CommissioningApi _commissioningApi;

        /// <summary>
        /// Whether the driver is doing its job, and why not if it isn't.
        /// </summary>
        private HealthEndpoint _health;

        /// <summary>
        /// Runs the troubleshooting rules for the commissioning pages.
        /// </summary>
        private TroubleshooterService _troubleshooter;

        /// <summary>
        /// How this particular driver is identified: the id that routes its CWS tree and tags its log.
        /// It is <c>&lt;roomId&gt;_CHHOMEAWAY</c>, with the driver's own id appended when there is one
        /// and a number when that is already taken, so each copy gets a tree of its own.
        /// </summary>
        private readonly string _instanceId;

        /// <summary>
        /// Construction order matters: the instance id is claimed before the logger that is tagged
        /// with it, the licence manager exists before RefreshUi reads it, and the UI path is
        /// resolved only after the id it may contain. The recorder and daily events are built here
        /// but started later on a worker thread, so this constructor touches the processor only
        /// through what it builds.
        /// </summary>
        public HomeAwayEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            // Say where construction gets to before doing any of it. A load the platform cancels looks
            // identical to one that is merely slow until this file is read - nothing after it runs, so
            // the line names the step that never finished.
            CrestronConsole.PrintLine("[HomeAway] Entity constructing. SKU=CHHOMEAWAY");

            var stopwatch = Stopwatch.StartNew();
            string claim;
            // Claimed first because the logger, the fallback UI directory and the CWS route all
            // carry this id.
            _instanceId = ClaimInstanceId(args, out claim);

            using (Step("build logger"))
                _log = DriverLog.ForInstance("CHHOMEAWAY", ManifestVersion(), _instanceId);

            Log("Entity constructing. " + claim);

            using (Step("build configuration controller"))
                ConfigurationController = new DelegateDataDrivenConfigurationController(
                    DataDrivenConfigurationControllerArgs.FromResources(args, resources, "$root"),
                    ApplyConfigurationItems, null, null);

            using (Step("create licence manager"))
            {
                _licence = new LicenceManager("CHHOMEAWAY", _log);
                _licence.LicensingChanged += OnLicensingChanged;
            }

            using (Step("load settings"))
            {
                _settings = HomeAwaySettingsStore.Load();
                // Starts with the rooms saved on the last load, so the panel definition written
                // below can show room tiles before the processor is asked. Their per-room
                // properties are registered only once RefreshRooms runs.
                _rooms = _settings.KnownRooms
                    .Select(r => new PyngRoom { Id = r.Id, Name = r.Name })
                    .ToList();
            }

            using (Step("open recording database"))
            {
                SqLiteBaseRepository.EnsureDatabase();
                _repository = new SqLiteLightingRepository();
            }

            using (Step("create services"))
            {
                _pyng = new PyngClient(_log.ForContext("ProcessorApi"), "localhost");

                // The catalogue lambda reads _recorder each time it runs, not now. _recorder is
                // still null at this point, which the null check covers.
                _simulated = new SimulatedPlaybackSource(
                    () => RoomSceneCatalogue.Build(_recorder == null ? null : _recorder.KnownScenes),
                    date => SunsetAnchoredDay.For(date, _settings.Latitude, _settings.Longitude, TimeZoneInfo.Local.GetUtcOffset(date)));

                // Everything passed as a lambda is read on every cycle, so a change to away mode,
                // inclusion, donor day, mode, jitter or licence takes effect on the next pass
                // without rebuilding the recorder.
                _recorder = new RecorderService(
                    _log.ForContext("Recorder"),
                    _repository, _pyng,
                    () => _settings.AwayModeActive,
                    () => _settings.ToInclusion(),
                    () => _donorDay,
                    () => _settings.ResolvedMode,
                    _simulated,
                    () => _settings.JitterEnabled,
                    () => IsLicensed);

                _recorder.Ticked += OnRecorderTicked;

                _dailyEvents = new DailyEventService(_log.ForContext("AvEvents"));
                // Handlers are attached before the service starts in StartServices, so no boundary
                // can fire with nobody listening.
                WireDailyEvents();
            }

            using (Step("write panel UI definition"))
            {
                // When the platform gives no data directory, the fallback directory contains
                // _instanceId, so it must already be claimed.
                _uiFilePath = ResolveUiFilePath(args);
                RefreshUi();
            }

            using (Step("register extension capabilities"))
            {
                AddProperty(this, "extension:uiDefinition", new UiDefinitionProperty(_uiFilePath, resources.InitLogger));

                AddCommand(this, "extension:doCommand",
                    new ExtensionDoCommandExecutor(GetCommand, resources.Logger));

                AddCommand(this, "extension:setPropertyValue",
                    new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));
            }

            // Must follow the recorder, repository and client being built, because the
            // troubleshooter created there captures them.
            using (Step("start commissioning API (CWS)"))
                StartCommissioning();

            // Off the construction path, on purpose: a slow or hung file system read costs the
            // deployment rather than the load.
            Task.Run(() =>
            {
                Safely("deploy the setup app", AppDeployer.Deploy);
            });

            // Receives _cws as it stands, which is null if the commissioning API failed to start.
            using (Step("create product wrapper"))
                _productWrapper = new ProductWrapperManager(_log.ForContext("ProductWrapper"), _instanceId, _cws);

            // The recorder and calendar watcher are what write to the project, so they wait until
            // everything above has finished - along with their immediate first pass, which runs on their
            // own threads so a half-registered driver can never be in it.
            Task.Run(() => { Safely("start recording", StartServices); });

            // Only a label. Nothing here stops construction when the budget is exceeded, and the
            // two background tasks are not included in the time.
            Trace("construction finished in " + stopwatch.ElapsedMilliseconds + "ms"
                + (stopwatch.ElapsedMilliseconds >= ConstructionBudgetMs
                    ? " - SLOW. Crestron Home cancels a load it decides has stalled, so treat the slowest step above as a load-failure risk."
                    : "."));
        }

        #region Load diagnostics

        /// <summary>
        /// A load step that says when it started and how long it took, as soon as it finished.
        ///
        /// A struct, so timing a step allocates nothing in a constructor the platform can cancel for
        /// taking too long.
        /// </summary>
        private struct LoadStep : IDisposable
        {
            private readonly string _what;
            private readonly Stopwatch _watch;

            public LoadStep(string what)
            {
                _what = what;
                _watch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                Trace("load step done : " + _what + " (" + _watch.ElapsedMilliseconds + "ms)");
            }
        }

        /// <summary>
        /// Where the driver currently is, on the console, ahead of that ever being needed - by the time
        /// something has failed the process can be gone, and <see cref="CrestronConsole"/> leaves no
        /// file of its own.
        /// </summary>
        private static LoadStep Step(string what)
        {
            Trace("load step start: " + what);
            return new LoadStep(what);
        }

        private static void Trace(string message)
        {
            CrestronConsole.PrintLine("[HomeAway] " + message);
        }

        #endregion

        /// <summary>
        /// The configuration controller, also used to push values back into the configuration pages.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Everything that actually touches the processor.
        /// </summary>
        private void StartServices()
        {
            // Rooms are read before scenes, and Vacation Mode is resumed before the recorder
            // starts, so the first pass already sees the donor day and the resolved mode.
            RefreshRooms();
            _recorder.RefreshScenes();

            // Wrapped on its own so a failure to resume does not stop recording from starting.
            Safely("resume Vacation Mode", ResumeAwayMode);

            _recorder.Start();
            _dailyEvents.Start();

            Note("Driver started.");
            // Raised last, so programming that reacts to it finds the recorder and daily events
            // already running.
            Raise(DriverLoaded);
        }

        /// <summary>
        /// If away mode was on when the driver last loaded, the donor day has to be elected again before
        /// playback starts - it isn't persisted, and a driver reset comes back here rather than through
        /// OFF/ON.
        /// </summary>
        private void ResumeAwayMode()
        {
            if (!_settings.AwayModeActive)
                return;

            var coverage = Coverage.Evaluate(_repository.CountFilledSlotsPerDay());
            // Always recomputed from the current counts. It can come out null when coverage has no
            // donor.
            _donorDay = coverage.DonorDay?.Day;

            // A mode persisted by EnterAwayMode is kept as it is, so a reload during an absence
            // does not switch playback style. Only a missing one is resolved and saved.
            if (_settings.ResolvedMode == PlaybackMode.None)
            {
                _settings.ResolvedMode = PlaybackModeSelector.Resolve(_settings.Mode, coverage);
                HomeAwaySettingsStore.Save(_settings);
            }

            Log("Vacation Mode was running when the driver loaded; resuming, " + Describe(_settings.ResolvedMode, coverage) + ".");
        }

        #region Driver control

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get { return true; } }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get { return true; } }

        /// <summary>
        /// Whether the last call to the processor's scene API reached it.
        ///
        /// `false` while the processor's scene API does not answer, which is the condition the recorder
        /// cannot act on for a whole recording cycle. Read from the same state the recorder already
        /// tracks rather than probed separately, so the indicator costs no extra requests against the
        /// processor while it is polled.
        /// </summary>
        private bool ProcessorApiConnected
        {
            get { return _pyng != null && _pyng.IsConnected; }
        }

        #endregion

        #region Panel extension properties (used by the UI definition)

        [EntityProperty(Id = "tileIcon"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get { return _settings.AwayModeActive ? "icLeaveHome" : "icArriveHome"; } }

        [EntityProperty(Id = "tileStatus"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus { get { return _settings.AwayModeActive ? "Away" : string.Empty; } }

        [EntityProperty(Id = "modeStatusText"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ModeStatusText
        {
            get
            {
                // Checked in this order: licence, then processor connection, then away state. An
                // unlicensed driver reports the licence problem even when the processor is also
                // unreachable.
                if (!IsLicensed)
                    return _settings.AwayModeActive
                        ? "Vacation Mode is paused - the driver is not licensed. Enter a licence key in the driver configuration."
                        : "Not licensed. Nothing is being recorded, and Vacation Mode can't start until a licence key is entered.";

                if (!ProcessorApiConnected)
                    return "Cannot reach the processor's scene API, so recording and playback are paused. Open Diagnostics & Setup to fix this.";

                if (!_settings.AwayModeActive)
                    return "At home. The house is being recorded.";

                switch (_settings.ResolvedMode)
                {
                    case PlaybackMode.Simulation:
                        return "Vacation Mode is running - the house is simulating a lived-in day.";
                    case PlaybackMode.Blended:
                        return "Vacation Mode is running - replaying what was recorded and simulating the rest.";
                    default:
                        return "Vacation Mode is running - the house is replaying its recorded week.";
                }
            }
        }

        [EntityProperty(Id = "activeMode"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ActiveMode { get { return _settings.AwayModeActive; } }

        [EntityProperty(Id = "inactiveMode"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool InactiveMode { get { return !_settings.AwayModeActive; } }

        [EntityProperty(Id = "checkingData"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool CheckingData { get { return _checkingData; } }

        #endregion

        #region Panel extension commands (wired with event:rule elements in the UI definition)

        [EntityCommand(Id = "startAwayMode")]
        public void StartAwayModeCommand()
        {
            Safely("start Vacation Mode", () => EnterAwayMode(true));
        }

        [EntityCommand(Id = "stopAwayMode")]
        public void StopAwayModeCommand()
        {
            Safely("stop Vacation Mode", () => EnterAwayMode(false));
        }

        /// <summary>Re-reads the room list off the processor and republishes it.</summary>
        [EntityCommand(Id = "refreshRooms")]
        public void RefreshRoomsCommand()
        {
            Task.Run(() => Safely("refresh the room list", RefreshRooms));
        }

        #endregion

        #region Programmable commands

        [EntityCommand(Id = "setAway")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetAway()
        {
            // A void command has nothing to return, so the refusal is logged rather than reported.
            if (!RequireLicence("Set Away")) return;
            Safely("set Vacation Mode", () => EnterAwayMode(true));
        }

        [EntityCommand(Id = "setHome")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetHome()
        {
            if (!RequireLicence("Set Home")) return;
            Safely("set Home Mode", () => EnterAwayMode(false));
        }

        [EntityCommand(Id = "toggleAway")]
        [EntityCommandMetadata(Programmable = true)]
        public void ToggleAway()
        {
            if (!RequireLicence("Toggle Home/Away")) return;
            // Reads the persisted flag at the moment of the call, so two quick toggles return the
            // house to where it started.
            Safely("toggle Vacation Mode", () => EnterAwayMode(!_settings.AwayModeActive));
        }

        /// <summary>
        /// Raises the away pass-through event for programming. Unlicensed it is simply inert.
        /// </summary>
        [EntityCommand(Id = "awayPassthrough")]
        [EntityCommandMetadata(Programmable = true)]
        public void AwayPassthrough()
        {
            if (!RequireLicence("Away pass-through")) return;
            Raise(AwayPassthroughFired);
        }

        [EntityCommand(Id = "homePassthrough")]
        [EntityCommandMetadata(Programmable = true)]
        public void HomePassthrough()
        {
            if (!RequireLicence("Home pass-through")) return;
            // While at home this does nothing and logs nothing.
            if (!_settings.AwayModeActive) return;
            Raise(HomePassthroughFired);
        }

        #endregion

        #region Event handling (programmable)

        [EntityEvent(Id = "awayModeSet")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler AwayModeSet;

        [EntityEvent(Id = "homeModeSet")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler HomeModeSet;

        [EntityEvent(Id = "avEventAmStart")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler AvEventAmStart;

        [EntityEvent(Id = "avEventAmEnd")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler AvEventAmEnd;

        [EntityEvent(Id = "avEventPmStart")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler AvEventPmStart;

        [EntityEvent(Id = "avEventPmEnd")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler AvEventPmEnd;

        [EntityEvent(Id = "awayPassthroughFired")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler AwayPassthroughFired;

        [EntityEvent(Id = "homePassthroughFired")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler HomePassthroughFired;

        /// <summary>Fires once the driver has loaded and is ready to go.</summary>
        [EntityEvent(Id = "driverLoaded")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler DriverLoaded;

        #endregion

        #region Behaviour

        internal CommissioningActionResult EnterAwayMode(bool away)
        {
            // Leaving Vacation Mode is deliberately not gated on the licence, so a lapsed licence
            // can never leave the house stuck in away mode.
            if (!away)
            {
                _settings.AwayModeActive = false;
                _settings.AwayModeSince = null;
                _settings.AwayUntil = null;
                _donorDay = null;
                HomeAwaySettingsStore.Save(_settings);
                NotifyModeProperties();

                Raise(HomeModeSet);
                Note("Vacation Mode stopped; recording resumed.");
                return CommissioningActionResult.Success("Welcome back - recording has resumed.");
            }

            // The licence gate applies only to entering away mode.
            if (!IsLicensed)
            {
                Note("Vacation Mode not started - the driver is not licensed.");
                return CommissioningActionResult.Failure("Vacation Mode needs a licence. Enter a licence key in the driver's configuration.");
            }

            // The spinner is cleared in the finally block, so a throw from the repository cannot
            // leave it spinning.
            SetCheckingData(true);
            try
            {
                // Calling this while already away goes through the whole path again: it
                // re-evaluates coverage, re-resolves the mode and resets AwayModeSince to now.
                var coverage = Coverage.Evaluate(_repository.CountFilledSlotsPerDay());

                _donorDay = coverage.DonorDay?.Day;

                // Evaluated once, here, against the counts as they stand right now, and persisted, so
                // playback does not re-evaluate it underneath itself while it runs.
                var resolved = PlaybackModeSelector.Resolve(_settings.Mode, coverage);
                _settings.ResolvedMode = resolved;
                _settings.AwayModeActive = true;
                _settings.AwayModeSince = DateTime.Now;
                HomeAwaySettingsStore.Save(_settings);

                NotifyModeProperties();
                Raise(AwayModeSet);

                var message = "Vacation Mode started, " + Describe(resolved, coverage) + ".";
                Note(message);
                return CommissioningActionResult.Success(message);
            }
            finally
            {
                SetCheckingData(false);
            }
        }

        /// <summary>
        /// Applies the latitude and longitude from the configuration to the settings.
        ///
        /// Returns an error rather than throwing, because this runs inside Crestron Home's
        /// configuration step - a thrown exception there is the "Please contact your Administrator"
        /// dialog rather than a message the person in front of the panel can act on.
        /// </summary>
        private ConfigurationItemErrors ApplyLocation(IDictionary<string, DriverEntityValue?> values)
        {
            var changed = false;

            var latitude = ReadString(values, "Latitude");
            if (!string.IsNullOrEmpty(latitude))
            {
                double lat;
                // Parsed with the invariant culture, so "51.5074" reads the same on a processor
                // whose culture uses a decimal comma. NumberStyles.Float allows a sign, an
                // exponent and surrounding whitespace, but no thousands separators.
                if (!double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out lat) || lat < -90 || lat > 90)
                    return Error("Latitude", "Latitude must be a number between -90 and 90, for example 51.5074.");

                // Counted as a change only above a millionth of a degree, so the same value
                // submitted again is not saved or logged again. An empty field leaves the stored
                // value as it is.
                changed |= Math.Abs(_settings.Latitude - lat) > 1e-6;
                _settings.Latitude = lat;
            }

            var longitude = ReadString(values, "Longitude");
            if (!string.IsNullOrEmpty(longitude))
            {
                double lon;
                if (!double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out lon) || lon < -180 || lon > 180)
                    return Error("Longitude", "Longitude must be a number between -180 and 180, for example -0.1278.");

                changed |= Math.Abs(_settings.Longitude - lon) > 1e-6;
                _settings.Longitude = lon;
            }

            if (changed)
            {
                HomeAwaySettingsStore.Save(_settings);
                Log("Location set to " + _settings.Latitude + ", " + _settings.Longitude + "; simulated evenings will follow sunset there.");
            }

            return null;
        }

        private string Describe(PlaybackMode mode, WeekCoverage coverage)
        {
            switch (mode)
            {
                case PlaybackMode.Simulation:
                    return "simulating a plausible day - there is no recorded week to replay yet";
                case PlaybackMode.Blended:
                    return "replaying what has been recorded (" + coverage.Percent + "% of the week) and simulating the rest";
                default:
                    if (coverage.DaysNeedingCopy.Count == 0)
                        return "replaying the recorded week";
                    return "replaying the recorded week, with " + _donorDay + " standing in for " + coverage.DaysNeedingCopy.Count + " thin day(s)";
            }
        }

        /// <summary>
        /// Drives the "please wait" spinner in the panel.
        /// </summary>
        private void SetCheckingData(bool checking)
        {
            _checkingData = checking;

            Safely("update the spinner", () => NotifyPropertyChanged(
                "checkingData", new DriverEntityValue(_checkingData)));
        }

        /// <summary>
        /// Tells Crestron Home that the panel's tile state has changed.
        ///
        /// The platform only re-reads an extension's properties when it is told they changed, through
        /// <see cref="ReflectedAttributeDriverEntity.NotifyPropertyChanged(string, DriverEntityValue)"/>.
        /// Without this, Away / At Home sits on screen until something else - the periodic push or a
        /// button press - happens to ask again.
        /// </summary>
        private void NotifyModeProperties()
        {
            Safely("publish the mode", () =>
            {
                NotifyPropertyChanged("tileIcon", new DriverEntityValue(TileIcon));
                NotifyPropertyChanged("tileStatus", new DriverEntityValue(TileStatus));
                NotifyPropertyChanged("modeStatusText", new DriverEntityValue(ModeStatusText));
                NotifyPropertyChanged("activeMode", new DriverEntityValue(ActiveMode));
                NotifyPropertyChanged("inactiveMode", new DriverEntityValue(InactiveMode));
            });
        }

        /// <summary>
        /// Whether the licence manager reports this driver licensed. Every gated entry point checks this.
        /// </summary>
        private bool IsLicensed
        {
            get { return _licence != null && _licence.IsLicensed; }
        }

        /// <summary>
        /// Records a refused programmatic entry and logs it. Void commands have nowhere to put a failure
        /// reason, so logging is the observability path here.
        /// </summary>
        private bool RequireLicence(string what)
        {
            if (IsLicensed) return true;
            Note(what + " ignored - the driver is not licensed.");
            return false;
        }

        /// <summary>
        /// Surfaces recorder results in the event log so a commissioning UI can read what happened
        /// without driver logs.
        /// </summary>
        private void OnRecorderTicked(object sender, TickEventArgs e)
        {
            _eventLog.Add(new EventLogEntry
            {
                Time = WireTime.Iso(e.At),
                Outcome = e.Outcome.ToString(),
                Message = e.Message,
            });

            if (e.Outcome == TickOutcome.Failed)
                _log.Event(LogEventLevel.Warning, e.Message);

            // The recorder already probes the processor every cycle, so this costs nothing and runs on
            // the cycle's own thread rather than whatever is polling the panel.
            var connected = ProcessorApiConnected;
            // The flag starts false. The first tick that finds the API up therefore logs
            // "connected" once, and a processor that is never reachable logs nothing.
            if (connected != _lastKnownApiConnected)
            {
                _lastKnownApiConnected = connected;
                _log.Event(LogEventLevel.Info,
                    connected ? "Processor API connected." : "Processor API connection lost; recording and playback are paused.");

                // The status text depends on the connection, and the platform re-reads an extension
                // property only when told it changed.
                NotifyModeProperties();
            }
        }

        /// <summary>
        /// Forwards the shared Daily A/V service's boundaries as AM/PM events - the HomeAway sibling
        /// of the calendar driver, so a processor programmed for year-round A/V gets the same events here.
        /// </summary>
        private void WireDailyEvents()
        {
            _dailyEvents.MorningStarted += (s, e) => RaiseAvEvent("A/V morning window started", AvEventAmStart);
            _dailyEvents.MorningEnded += (s, e) => RaiseAvEvent("A/V morning window ended", AvEventAmEnd);
            _dailyEvents.EveningStarted += (s, e) => RaiseAvEvent("A/V evening window started", AvEventPmStart);
            _dailyEvents.EveningEnded += (s, e) => RaiseAvEvent("A/V evening window ended", AvEventPmEnd);
            _dailyEvents.WindowsChanged += (s, e) => Safely("check the return date", CheckReturnDate);
        }

        /// <summary>
        /// Ends away mode once the return date has been reached.
        /// </summary>
        private void CheckReturnDate()
        {
            if (!_settings.AwayModeActive || _settings.AwayUntil == null)
                return;

            // Compares dates only, so away mode ends on the first window change on or after the
            // return day, whatever the time of day.
            if (DateTime.Now.Date < _settings.AwayUntil.Value.Date)
                return;

            Log("Return date " + _settings.AwayUntil.Value.ToString("yyyy-MM-dd") + " reached; ending Vacation Mode.");
            _settings.AwayUntil = null;

            EnterAwayMode(false);
        }

        private void RaiseAvEvent(string what, EventHandler handler)
        {
            if (!IsLicensed)
            {
                Note(what + " - not raised, the driver is not licensed.");
                return;
            }

            Note(what + ".");
            Raise(handler);
        }

        private void Raise(EventHandler handler)
        {
            // The handler arrives as a parameter, which is a copy of the delegate at the moment of
            // the call, so an unsubscribe in between cannot turn it null. Safely keeps a throwing
            // subscriber from escaping into the daily-event or command thread that raised it.
            if (handler != null)
                Safely("raise an event", () => handler(this, EventArgs.Empty));
        }

        /// <summary>
        /// Where the panel UI definition is written: the driver's data directory, or a per-instance
        /// directory when the platform gives none.
        /// </summary>
        private string ResolveUiFilePath(DriverControllerCreationArgs args)
        {
            var directory = args.DriverDataDirectoryPath;
            // The fallback directory is per instance, so two copies of the driver never write over
            // each other's definition.
            if (string.IsNullOrEmpty(directory))
                directory = "/user/Data/ThirdParty/SELLEVAN/CHHOMEAWAY/" + _instanceId;

            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            return Path.Combine(directory, "uidefinitions.xml");
        }

        /// <summary>
        /// Rewrites the definition from the licence state, room list and tile placement known right
        /// now, and has Crestron Home re-read it.
        /// </summary>
        private void RefreshUi()
        {
            try
            {
                // With no settings loaded, the tile shows on both pages.
                File.WriteAllText(_uiFilePath, HomeAwayUi.Build(
                    _licence.IsLicensed, RoomTiles(),
                    _settings == null || _settings.ShowOnHomePage,
                    _settings == null || _settings.ShowOnRoomPage));
                // The platform is sent the file content read back, so what it gets is exactly what
                // was written.
                NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(File.ReadAllText(_uiFilePath)));
            }
            catch (Exception ex)
            {
                Log("Failed refreshing the UI: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Applies the configuration the panel submitted and says which step is at fault when one
        /// fails - this is what the "Please contact your Administrator" dialog swallows.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            var step = string.IsNullOrEmpty(stepId) ? "(none)" : stepId;

            try
            {
                Log("Applying configuration. action=" + action + " step=" + step + ".");
                var result = ApplyConfigurationItemsCore(action, stepId, values);
                Log("Configuration applied. action=" + action + " step=" + step + " result=" + (result == null ? "ok" : "rejected") + ".");
                return result;
            }
            catch (Exception ex)
            {
                var message = ex.GetBaseException().Message;
                _log.Exception(ex, "Applying the configuration FAILED. action=" + action + " step=" + step);

                // Whichever step threw, the message is attached to the LicenceKey item.
                return Error("LicenceKey",
                    "Setup could not be completed: " + message
                    + " Check the driver log (console, /user/Data/ThirdParty/SELLEVAN/CHHOMEAWAY/Logs, or Seq).");
            }
        }

        private ConfigurationItemErrors ApplyConfigurationItemsCore(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            var licenceKey = ReadString(values, "LicenceKey");

            // Published on every apply, before the location is validated, so the addresses still
            // appear when the location is rejected.
            PublishAppUrls();

            var locationError = ApplyLocation(values);
            if (locationError != null) return locationError;

            // The licence is validated when the Licence step is finished and when the driver instance
            // is created.
            var finish = action == DataDrivenConfigurationController.ApplyConfigurationAction.FinishConfigurationStep;
            var create = action == DataDrivenConfigurationController.ApplyConfigurationAction.CreateDriverInstance;

            // The step id is compared exactly. Any other step, or a plain update, falls through to
            // the background restore below.
            if ((finish && stepId == "Licence") || create)
            {
                // Validated unless the same key is already licensed.
                if (!_licence.IsLicensed || !string.Equals(licenceKey, _validatedLicenceKey, StringComparison.Ordinal))
                {
                    // Runs inside the configuration call, so a slow licence check holds the
                    // configuration page until it returns.
                    var failure = ValidateLicence(licenceKey);
                    if (failure != null) return failure;
                }

                return null;
            }

            // Restore a previously validated licence. Deferred so the configuration call returns
            // immediately.
            if (!_licenceInitialized && !string.IsNullOrEmpty(licenceKey))
                Task.Run(() => { Safely("restore the licence", () => InitialiseLicence(licenceKey)); });

            return null;
        }

        /// <summary>
        /// Validates a licence key and turns a refusal into an error the configuration page can show.
        /// </summary>
        private ConfigurationItemErrors ValidateLicence(string licenceKey)
        {
            InitialiseLicence(licenceKey);
            RefreshUi();

            if (_licence.IsLicensed)
                return null;

            // Only an explicit Rejected state is reported as an invalid licence. Every other
            // unlicensed state is reported as a check that could not reach its server.
            var reason = _licence.State == LicenceState.Rejected
                ? "Licensing failed - a valid licence is required. " + _licence.FailureReason
                : "The licence could not be verified. Check the processor's internet access. " + _licence.FailureReason;

            Log("Licence step REJECTED: " + reason);
            return Error("LicenceKey", reason);
        }

        /// <summary>
        /// Hands the key to the licence manager, redraws the panel and, once licensed, deploys the
        /// product wrapper.
        /// </summary>
        private void InitialiseLicence(string licenceKey)
        {
            _licenceInitialized = true;
            _licence.Initialize(licenceKey);
            // Cleared when the key is not accepted, so the next Licence step validates again even
            // if the same key is resubmitted.
            _validatedLicenceKey = _licence.IsLicensed ? licenceKey : null;

            Safely("redraw the panel", RefreshUi);
            NotifyModeProperties();

            // The product wrapper is deployed only once the licence is accepted and the wrapper
            // exists. It does not exist before its step in the constructor has run.
            if (!_licence.IsLicensed || _productWrapper == null)
                return;

            try
            {
                _productWrapper.Deploy(_licence.Client, _ => PublishAppUrls());
            }
            catch (Exception ex)
            {
                Log("Product wrapper deploy failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Publishes the product and setup app addresses to the configuration pages.
        /// </summary>
        private void PublishAppUrls()
        {
            if (_productWrapper == null)
                return;

            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "ProductAppUrl", new DriverEntityValue(_productWrapper.BuildAppUrl() ?? string.Empty) },
                    { "SetupAppUrl", new DriverEntityValue(_productWrapper.BuildSetupAppUrl() ?? string.Empty) }
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the app URLs: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Redraws the panel and puts the active licence key back into the configuration.
        /// </summary>
        private void OnLicensingChanged(object sender, EventArgs args)
        {
            RefreshUi();

            // With no active key, nothing is pushed, so the field the installer typed into is not
            // blanked.
            if (string.IsNullOrEmpty(_licence.ActiveLicenceKey))
                return;

            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "LicenceKey", new DriverEntityValue(_licence.ActiveLicenceKey) }
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the licence key: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Reads a text field's value by id, for the setup pages.
        /// </summary>
        private static string ReadString(
            IDictionary<string, DriverEntityValue?> values,
            string id)
        {
            DriverEntityValue? value;
            // A null dictionary, a missing id and a value with no content all give null, which
            // callers treat as "not submitted".
            return values != null && values.TryGetValue(id, out value) && value.HasValue
                ? value.Value.GetValue<string>()
                : null;
        }

        private static ConfigurationItemErrors Error(string itemId, string message)
        {
            return new ConfigurationItemErrors(new Dictionary<string, string> { { itemId, message } }, null);
        }

        #endregion

        #region Entity plumbing

        private void Safely(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost cause, so a wrapped failure from a task
                // or reflection call still names the real error. The exception is swallowed once
                // it is logged.
                Log("Could not " + what + ": " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Writes an informational entry to the driver log.
        /// </summary>
        private void Log(string message)
        {
            _log.Event(LogEventLevel.Info, message);
        }

        /// <summary>
        /// A notable event belongs in the panel's event log as well as the driver log, which is how
        /// the commissioning pages show what the driver has done.
        /// </summary>
        private void Note(string message)
        {
            Log(message);

            _eventLog.Add(new EventLogEntry
            {
                Time = WireTime.Iso(DateTime.Now),
                Outcome = "Driver",
                Message = message,
            });
        }

        public override void Dispose()
        {
            var stopwatch = Stopwatch.StartNew();
            Log("Entity Dispose (unload / hot-swap teardown).");

            if (_recorder != null)
            {
                // Unsubscribed before the recorder is disposed, so a final tick cannot land in the
                // event log partway through teardown.
                _recorder.Ticked -= OnRecorderTicked;
                TimedStep("recorder", _recorder.Dispose, stopwatch);
            }

            if (_dailyEvents != null)
                TimedStep("daily events", _dailyEvents.Dispose, stopwatch);

            if (_productWrapper != null)
                TimedStep("product wrapper", _productWrapper.Dispose, stopwatch);

            // Stopped before the processor API client, because the commissioning handlers it
            // serves call into that client.
            TimedStep("stop CWS", StopCommissioning, stopwatch);

            if (_pyng != null)
                TimedStep("processor API client", _pyng.Dispose, stopwatch);

            // The id names this instance's CWS tree, so it is returned only after the CWS step has
            // run or timed out.
            TimedStep("release instance id", ReleaseInstanceId, stopwatch);

            if (_licence != null)
            {
                _licence.LicensingChanged -= OnLicensingChanged;
                TimedStep("licence client", _licence.Dispose, stopwatch);
            }

            Trace("dispose step start: base");
            // Not timed and not moved off this thread: base teardown runs inline, however long it
            // takes.
            base.Dispose();
            Trace("dispose step done : base");

            try
            {
                var total = stopwatch.ElapsedMilliseconds;
                Log(total >= DisposeBudgetMs
                    ? "Entity Dispose finished in " + total + "ms - OVER the platform's stop budget. The step logged as STALLED above is what Crestron Home timed out on."
                    : "Entity Dispose finished in " + total + "ms.");
            }
            catch
            {
                // No logger reach to speak of. The timings above are the record.
            }
        }

        /// <summary>
        /// Runs one teardown step where it is affordable, and where it is not does not block on it.
        /// </summary>
        /// <remarks>
        /// Crestron Home stops a driver under its own time, so a step that cannot return promptly is
        /// left running for the process to end instead of being waited on.
        /// </remarks>
        private void TimedStep(string what, Action step, Stopwatch total)
        {
            Trace("dispose step start: " + what);
            var watch = Stopwatch.StartNew();

            Exception failure = null;
            // The step runs on the thread pool so that the wait below can be bounded. Its
            // exception is captured rather than rethrown, so Wait returning true means the step
            // finished, whether or not it threw.
            var task = Task.Run(() =>
            {
                try { step(); }
                catch (Exception ex) { failure = ex; }
            });

            // Each step gets what is left of the overall budget, capped at MaxStepMs.
            var remaining = DisposeBudgetMs - (int)total.ElapsedMilliseconds;
            // For example, after 7500ms of a budget of 8000ms only 500ms remain, so the step gets
            // 500ms rather than 1200ms. Once the budget is spent the step gets 0, and Wait only
            // checks whether it has already finished. Seven steps at the 1200ms cap come to
            // 8400ms, so the later steps are the ones that get squeezed.
            var budget = Math.Min(MaxStepMs, Math.Max(0, remaining));

            // A stalled step is not cancelled. It keeps running on the pool, and anything it
            // throws afterwards is never logged.
            if (!task.Wait(budget))
            {
                Trace("dispose step STALLED: " + what + " (still running after " + budget + "ms) - continuing teardown without it.");
                return;
            }

            if (failure != null)
            {
                Trace("dispose step FAILED: " + what + " after " + watch.ElapsedMilliseconds + "ms: " + failure.GetBaseException().Message);
                return;
            }

            Trace("dispose step done : " + what + " (" + watch.ElapsedMilliseconds + "ms)");
        }

        /// <summary>
        /// A snapshot of the rooms (id + name) this driver knows about, kept fresh from the processor.
        /// </summary>
        internal IList<PyngRoom> Rooms
        {
            // Returns a copy, so callers can enumerate it without holding the lock while the list
            // is being replaced.
            get { lock (_roomsLock) return _rooms.ToList(); }
        }

        /// <summary>Reads the room list off the processor. Keeps the last known list when it can't.</summary>
        internal void RefreshRooms()
        {
            IList<PyngRoom> rooms;
            try
            {
                rooms = PyngRooms.Recordable(_pyng.GetRooms());
            }
            catch (Exception ex)
            {
                Log("Could not read the room list: " + ex.GetBaseException().Message);
                return;
            }

            // An empty answer is ignored rather than applied, so a processor that briefly reports
            // no rooms does not unregister every room's switch.
            if (rooms.Count == 0)
            {
                Log("The processor returned no rooms; keeping the last known list.");
                return;
            }

            bool changed;
            lock (_roomsLock)
            {
                // Compares sorted ids only, so a reordered list or a renamed room does not count
                // as a change. Duplicate ids are counted on both sides.
                changed = !rooms.Select(r => r.Id).OrderBy(id => id)
                    .SequenceEqual(_rooms.Select(r => r.Id).OrderBy(id => id));
                _rooms = rooms;
            }

            // Persisted so that the next load starts from this list before the processor answers.
            _settings.KnownRooms = rooms.Select(r => new KnownRoom { Id = r.Id, Name = r.Name }).ToList();
            HomeAwaySettingsStore.Save(_settings);

            // The startup pass and a panel refresh can run at once, so the set is changed under its own lock.
            lock (_registeredRooms)
            {
                RegisterRoomCapabilities(rooms);
                NotifyAllRoomStates();
            }
            // The definition file is rewritten on every refresh. The changed flag gates only the
            // definition-changed event.
            RefreshUi();

            if (changed)
            {
                // Republish the definition only when something actually changed, or it is republished
                // on every refresh.
                Log("Room list changed; republishing " + rooms.Count + " room(s).");
                Safely("publish the new room list", RaiseDefinitionChangedEvent);
            }
        }

        /// <summary>
        /// Keeps one registered control per room, matching the set the room list most recently
        /// reported. Idempotent - re-registering a room that already exists is skipped rather than
        /// duplicated, and rooms that no longer exist are unregistered.
        /// </summary>
        private void RegisterRoomCapabilities(IEnumerable<PyngRoom> rooms)
        {
            var wanted = new HashSet<int>();

            foreach (var room in rooms)
            {
                // Copied per room, so each registered delegate reads its own room's inclusion when
                // it is polled rather than when it is registered.
                var id = room.Id;
                wanted.Add(id);

                // HashSet.Add returns false for a room already registered, which is what makes
                // repeated refreshes safe to run.
                if (!_registeredRooms.Add(id))
                    continue;

                Safely("register room " + id, () =>
                {
                    AddProperty(
                        this,
                        RoomStatePrefix + id,
                        new DelegateBoolProperty(room.Name, () => _settings.IsIncluded(id)));

                    AddProperty(
                        this,
                        RoomStatusTextPrefix + id,
                        new DelegateStringProperty(room.Name, () => RoomStatusText(id)));

                    // For room 12 this produces the command "setRoomState12", alongside the
                    // properties "roomState12" and "roomStatusText12". The removal below builds
                    // exactly the same three names.
                    AddCommand(
                        this,
                        "set" + char.ToUpperInvariant(RoomStatePrefix[0]) + RoomStatePrefix.Substring(1) + id,
                        new DelegateCommand(
                            "set" + char.ToUpperInvariant(RoomStatePrefix[0]) + RoomStatePrefix.Substring(1) + id,
                            "Include " + room.Name,
                            args => SetRoomIncludedFromPanel(id, ReadBool(args))));
                });
            }

            // Materialised first, because the set is modified inside the loop.
            foreach (var stale in _registeredRooms.Where(id => !wanted.Contains(id)).ToList())
            {
                Safely("unregister room " + stale, () =>
                {
                    RemoveProperty(RoomStatePrefix + stale);
                    RemoveProperty(RoomStatusTextPrefix + stale);
                    RemoveCommand("set" + char.ToUpperInvariant(RoomStatePrefix[0]) + RoomStatePrefix.Substring(1) + stale);
                });
                // The id is dropped even if unregistering threw, so the same room is not tried
                // again on the next refresh.
                _registeredRooms.Remove(stale);
            }
        }

        /// <summary>
        /// Includes or excludes a room from the simulation, both from the commissioning pages and from a
        /// panel switch. Pushes the result back to Crestron Home so the property agrees with what the
        /// driver decided.
        /// </summary>
        private void SetRoomIncludedFromPanel(int roomId, bool included)
        {
            _settings.SetIncluded(roomId, included);
            HomeAwaySettingsStore.Save(_settings);

            NotifyPropertyChanged(RoomStatePrefix + roomId, new DriverEntityValue(included));
            NotifyPropertyChanged(RoomStatusTextPrefix + roomId, new DriverEntityValue(RoomStatusText(roomId)));
            Log("Room " + roomId + (included ? " included in" : " excluded from") + " the simulation.");
        }

        private string RoomStatusText(int roomId)
        {
            return _settings.IsIncluded(roomId)
                ? "Included"
                : "Not simulated";
        }

        /// <summary>
        /// Republishes every room's state so the panel is correct the moment it connects, rather than
        /// waiting for each property to happen to be read.
        /// </summary>
        private void NotifyAllRoomStates()
        {
            foreach (var id in _registeredRooms.ToList())
            {
                Safely("notify room " + id, () =>
                {
                    NotifyPropertyChanged(RoomStatePrefix + id, new DriverEntityValue(_settings.IsIncluded(id)));
                    NotifyPropertyChanged(RoomStatusTextPrefix + id, new DriverEntityValue(RoomStatusText(id)));
                });
            }
        }

        internal IEnumerable<HomeAwayUi.RoomTile> RoomTiles()
        {
            return Rooms.Select(r => new HomeAwayUi.RoomTile(r.Id, r.Name));
        }

        /// <summary>
        /// Reads a panel switch's boolean value, falling back to parsing its text when the typed read
        /// fails.
        /// </summary>
        private static bool ReadBool(IDictionary<string, DriverEntityValue> args)
        {
            if (args == null)
                return false;

            foreach (var arg in args)
            {
                try
                {
                    // The first argument that yields a value wins, either typed or parsed from
                    // text such as "True" or "false". No usable argument means false, which
                    // excludes the room.
                    return arg.Value.GetValue<bool>();
                }
                catch
                {
                    bool value;
                    if (bool.TryParse(arg.Value.ToString(), out value)) return value;
                }
            }

            return false;
        }

        /// <summary>
        /// Claims this instance's id, and says which id it claimed and why.
        /// </summary>
        private static string ClaimInstanceId(DriverControllerCreationArgs args, out string diagnostics)
        {
            try
            {
                return ClaimInstanceIdCore(args, out diagnostics);
            }
            catch (Exception ex)
            {
                // The "N" format is 32 hex digits with no hyphens, so the 8-character fallback
                // only ever contains characters a route allows.
                var fallback = "CHHOMEAWAY_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                diagnostics = "instance id claim FAILED (" + ex.GetBaseException().Message + "), using fallback '" + fallback + "'";

                // Recorded like any other claim, so ReleaseInstanceId returns it and a later claim
                // walks past it.
                lock (ClaimedInstanceIds)
                    ClaimedInstanceIds.Add(fallback);

                return fallback;
            }
        }

        private static string ClaimInstanceIdCore(DriverControllerCreationArgs args, out string diagnostics)
        {
            // The room-based part of the id, which every id this method produces starts with.
            var legacy = InitialParametersClass.RoomId + "_CHHOMEAWAY";

            var driverId = args == null ? null : args.DriverId;
            var suffix = SanitiseForRoute(driverId);

            // No usable driver id gives the room-based form alone.
            var baseId = string.IsNullOrEmpty(suffix) ? legacy : legacy + "_" + suffix;

            lock (ClaimedInstanceIds)
            {
                // A collision is treated as normal: every claim walks off to a free suffix, which
                // earns a distinct id for every instance in this process.
                var chosen = baseId;
                // Counting starts at 2, so the first copy keeps the plain name, the second gets
                // "_2", the third "_3". Each candidate is built from baseId, so the suffixes never
                // stack.
                for (var attempt = 2; ClaimedInstanceIds.Contains(chosen); attempt++)
                    chosen = baseId + "_" + attempt;

                ClaimedInstanceIds.Add(chosen);

                diagnostics = "driverId='" + (driverId ?? "(null)") + "' legacy='" + legacy + "' claimed='" + chosen + "' ("
                    + ClaimedInstanceIds.Count + " instance(s) of this driver in this process)";

                return chosen;
            }
        }

        private void ReleaseInstanceId()
        {
            lock (ClaimedInstanceIds)
                ClaimedInstanceIds.Remove(_instanceId);
        }

        /// <summary>
        /// Keeps only what is safe inside a CWS route: ASCII letters, digits and the hyphen.
        ///
        /// Capped at 16 so a driver id that turned out to be an opaque handle cannot inflate the route.
        /// </summary>
        private static string SanitiseForRoute(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var kept = new System.Text.StringBuilder(value.Length);

            foreach (var c in value)
            {
                // Explicit ASCII ranges: char.IsLetterOrDigit would also let through non-ASCII
                // letters.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-')
                    kept.Append(c);

                // The check follows the append, so at most 16 kept characters survive, and
                // characters that were dropped do not count toward the cap. For example, "Ab_c-12"
                // becomes "Abc-12".
                if (kept.Length == 16)
                    break;
            }

            // Null rather than empty, so the caller falls back to the id without a suffix.
            return kept.Length == 0 ? null : kept.ToString();
        }

        /// <summary>
        /// Claims this instance's <c>SELLEVAN.HomeAway</c> CWS route and serves its commissioning API and
        /// health endpoint.
        /// </summary>
        private void StartCommissioning()
        {
            try
            {
                // Every input is passed as a lambda, so each troubleshooting run sees live state
                // rather than what was true at startup.
                _troubleshooter = new TroubleshooterService(
                    _repository, _pyng,
                    () => _settings,
                    () => _licence != null && _licence.IsLicensed,
                    () => _recorder == null ? null : _recorder.LastRecordedAt,
                    () => _recorder == null ? null : _recorder.StartedAt);

                _cws = new CwsController(_instanceId, _log.ForContext("Cws"));
                _commissioningApi = new CommissioningApi(_cws, this, RoutePrefix);
                _health = new HealthEndpoint(_cws, this);
                _cws.Start();

                Log("Commissioning API on cws/" + _instanceId + "/" + RoutePrefix + ", health on cws/" + _instanceId + "/health.");
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "Commissioning API failed to start");
            }
        }

        /// <summary>
        /// Stops this instance's CWS controller.
        /// </summary>
        private void StopCommissioning()
        {
            // Failures are caught and logged here, so the teardown's own failure trace never sees
            // a failure from this step.
            try { if (_cws != null) _cws.Stop(); }
            catch (Exception ex) { _log.Exception(ex, "Stopping CWS failed"); }
        }

        /// <summary>
        /// The driver build from the package manifest - the `DriverVersion` field. Read once rather than
        /// wired into the build, so the number a panel reports is the number that was published.
        /// </summary>
        private static string ManifestVersion()
        {
            return ManifestValue("DriverVersion");
        }

        /// <summary>
        /// One field from the package manifest, or <c>"unknown"</c> when it cannot be read - a
        /// diagnostic that throws defeats its own purpose.
        /// </summary>
        private static string ManifestValue(string key)
        {
            try
            {
                using (var stream = typeof(HomeAwayEntity).Assembly.GetManifestResourceStream(
                    "Sellevan.Selvilin.HomeAway.Sellevan.Selvilin.HomeAway.json"))
                {
                    if (stream == null)
                        return "unknown";

                    using (var reader = new StreamReader(stream))
                    {
                        var json = reader.ReadToEnd();
                        // Takes the first "key": "string" pair anywhere in the manifest. A key
                        // whose value is not a quoted string reads as "unknown".
                        var match = System.Text.RegularExpressions.Regex.Match(
                            json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
                        return match.Success ? match.Groups[1].Value : "unknown";
                    }
                }
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Whether the driver is doing its job, served on its own CWS tree.
        /// </summary>
        public HealthReport GetHealth()
        {
            var report = new HealthReport
            {
                Sku = "CHHOMEAWAY",
                Model = ManifestValue("BaseModel"),
                Version = ManifestVersion(),
                InstanceId = _instanceId,
                StartedUtc = HealthTime.Iso(_startedUtc),
                UptimeSeconds = (long)(DateTime.UtcNow - _startedUtc).TotalSeconds,

                Licence = new LicenceHealth
                {
                    State = _licence == null ? "Unknown" : _licence.State.ToString(),
                    Detail = _licence == null ? "The licence manager is not running." : _licence.FailureReason,
                },

                Dependency = new DependencyHealth
                {
                    Name = "Processor scene API",
                    Reachable = ProcessorApiConnected,
                    LastError = _pyng == null ? "The processor API client is not running." : _pyng.LastError,
                },
            };

            if (_licence == null || !_licence.IsLicensed)
                report.Warnings.Add("The driver is not licensed, so recording and playback are inactive.");

            if (!ProcessorApiConnected)
                report.Warnings.Add("The processor's scene API is not connected, so nothing is being recorded.");

            if (_recorder == null)
                report.Warnings.Add("The recorder is not running.");

            // Any warning at all makes the state Degraded.
            report.State = report.Warnings.Count == 0 ? "Running" : "Degraded";

            report.Extra["awayMode"] = _settings != null && _settings.AwayModeActive;
            report.Extra["mode"] = _settings == null ? null : _settings.Mode.ToString();
            report.Extra["lastRecordedAt"] = _recorder == null ? null : HealthTime.Iso(_recorder.LastRecordedAt);
            report.Extra["savesToday"] = _recorder == null ? 0 : _recorder.SavesToday;

            return report;
        }

        /// <summary>
        /// The running build from the manifest, which is what the page keys its cache on - a driver
        /// updated in place serves the new UI rather than the old one.
        /// </summary>
        public string DriverVersion { get { return ManifestVersion(); } }

        /// <summary>
        /// The headline state a commissioning page restates rather than deriving: what the driver is
        /// doing right now and whether its inputs are healthy.
        /// </summary>
        public CommissioningStatus GetStatus()
        {
            var coverage = Coverage.Evaluate(_repository.CountFilledSlotsPerDay());
            var latest = _eventLog.Newest();
            var rooms = Rooms;

            // PlannedMode is resolved again from today's coverage. While away, it can differ from
            // the persisted ResolvedMode that playback is actually using.
            return new CommissioningStatus
            {
                AwayMode = _settings.AwayModeActive,
                AwayModeSince = WireTime.Iso(_settings.AwayModeSince),
                // The reason rides with the verdict, so a commissioning screen can spell it out.
                ProcessorApiConnected = ProcessorApiConnected,
                ProcessorApiError = _pyng == null ? "The processor API client is not running." : _pyng.LastError,
                Licensed = _licence != null && _licence.IsLicensed,
                LastRecordedAt = _recorder == null ? null : WireTime.Iso(_recorder.LastRecordedAt),
                SavesToday = _recorder == null ? 0 : _recorder.SavesToday,
                RoomCount = rooms.Count,
                ParticipatingRoomCount = rooms.Count(r => _settings.IsIncluded(r.Id)),
                SceneCount = SafeSceneCount(),
                ReadyForAwayMode = coverage.CanEnterAwayMode,
                CoveragePercent = coverage.Percent,
                Mode = _settings.Mode.ToString(),
                PlannedMode = PlaybackModeSelector.Resolve(_settings.Mode, coverage).ToString(),
                RoomsThatCannotSimulate = NamesOf(_simulated == null ? new List<int>() : _simulated.RoomsThatCannotSimulate, rooms),
                LastEvent = latest == null ? null : latest.Message,
                LastEventTime = latest == null ? null : latest.Time
            };
        }

        /// <summary>
        /// Turns the engine's room numbers into names a commissioning screen can show.
        ///
        /// The driver is the only party that knows the names, so this lives here rather than in the
        /// pages - and an id the processor no longer reports falls back to a generated name, because a
        /// room that cannot be placed should still be *visible* as one in trouble rather than silently
        /// absent from the report.
        /// </summary>
        private static List<string> NamesOf(IList<int> roomIds, IList<PyngRoom> rooms)
        {
            if (roomIds == null || roomIds.Count == 0)
                return new List<string>();

            return roomIds.Select(id =>
            {
                var room = rooms == null ? null : rooms.FirstOrDefault(r => r.Id == id);
                // For example, an id of 7 that the processor no longer reports, or that has an
                // empty name, is shown as "Room 7".
                return room != null && !string.IsNullOrEmpty(room.Name) ? room.Name : "Room " + id;
            }).ToList();
        }

        /// <summary>The week's recording progress, including which day the simulation anchors on.</summary>
        public CoverageView GetCoverage()
        {
            var coverage = Coverage.Evaluate(_repository.CountFilledSlotsPerDay());

            return new CoverageView
            {
                FilledSlots = coverage.FilledSlots,
                TotalSlots = coverage.TotalSlots,
                Percent = coverage.Percent,
                RequiredSlotsPerDay = Coverage.MinimumFilledSlotsPerDay,
                RequiredPercentPerDay = 80,
                CanEnterAwayMode = coverage.CanEnterAwayMode,
                DonorDay = coverage.DonorDay == null ? null : coverage.DonorDay.Day.ToString(),
                RichestDay = coverage.RichestDay.Day.ToString(),
                DaysNeedingCopy = coverage.DaysNeedingCopy.Select(d => d.ToString()).ToList(),
                Days = coverage.Days.Select(d => new DayCoverageView
                {
                    Day = d.Day.ToString(),
                    DayIndex = (int)d.Day,
                    FilledSlots = d.FilledSlots,
                    TotalSlots = d.TotalSlots,
                    Percent = d.Percent,
                    IsSufficient = d.IsSufficient
                }).ToList()
            };
        }

        /// <summary>The full week as 288-per-day counts, which is how the engine stores it.</summary>
        public SlotGridView GetSlotGrid()
        {
            var grid = _repository.GetSlotGrid();
            // 288 five-minute slots make exactly one day of 1440 minutes.
            var view = new SlotGridView { SlotsPerDay = SlotIndex.SlotsPerDay, SlotMinutes = SlotIndex.SlotMinutes };

            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                IDictionary<int, int> counts;
                if (!grid.TryGetValue(day, out counts))
                    counts = new Dictionary<int, int>();

                var row = new SlotGridRow { Day = day.ToString(), DayIndex = (int)day };

                // Slots are numbered 1 to 288, not from 0. A slot with no stored count reads as 0,
                // so every row always has 288 entries.
                for (var slot = SlotIndex.FirstIndex; slot <= SlotIndex.LastIndex; slot++)
                {
                    int value;
                    row.Counts.Add(counts.TryGetValue(slot, out value) ? value : 0);
                }

                view.Rows.Add(row);
            }

            return view;
        }

        public IReadOnlyList<RoomView> GetRooms()
        {
            return Rooms
                .Select(r => new RoomView
                {
                    Id = r.Id,
                    Name = r.Name,
                    Included = _settings.IsIncluded(r.Id),
                    IsWholeHouse = r.IsWholeHouse
                })
                .ToList();
        }

        /// <summary>
        /// The A/V window the current day would use, computed the same way the daily event
        /// service computes it so the two are seen to agree.
        /// </summary>
        public EventWindowsView GetEventWindows()
        {
            var plan = _dailyEvents == null ? null : _dailyEvents.Today;
            var morning = RandomEventScheduler.MorningDefaults;
            var evening = RandomEventScheduler.EveningDefaults;

            // A range is written from the earliest start hour to the last minute of the latest
            // start hour, so hours 6 and 9 give "6:00 - 9:59". The TimeSpan format needs the
            // escaped colon. The duration limits come from the morning defaults only.
            return new EventWindowsView
            {
                MorningStart = plan == null ? null : plan.Morning.Start.ToString("hh\\:mm"),
                MorningEnd = plan == null ? null : plan.Morning.End.ToString("hh\\:mm"),
                EveningStart = plan == null ? null : plan.Evening.Start.ToString("hh\\:mm"),
                EveningEnd = plan == null ? null : plan.Evening.End.ToString("hh\\:mm"),
                MorningRange = morning.EarliestStartHour + ":00 - " + morning.LatestStartHour + ":59",
                EveningRange = evening.EarliestStartHour + ":00 - " + evening.LatestStartHour + ":59",
                MinDurationMinutes = morning.MinDurationMinutes,
                MaxDurationMinutes = morning.MaxDurationMinutes
            };
        }

        public IReadOnlyList<EventLogEntry> GetEventLog()
        {
            return _eventLog.Snapshot();
        }

        /// <summary>
        /// Runs the troubleshooting rules against what this instance knows, rather than the pages
        /// analysing a status block they have no business knowing the rules for.
        /// </summary>
        public TroubleshootReport RunTroubleshooter()
        {
            return _troubleshooter.Run();
        }

        /// <summary>
        /// Includes or excludes a room from the simulation, from the commissioning pages.
        /// </summary>
        public CommissioningActionResult SetRoomIncluded(int roomId, bool included)
        {
            // Only rooms in the current snapshot can be changed. An id from a stale page is
            // refused rather than stored.
            var room = Rooms.FirstOrDefault(r => r.Id == roomId);
            if (room == null)
                return CommissioningActionResult.Failure("Room " + roomId + " is not one this processor reported.");

            SetRoomIncludedFromPanel(roomId, included);
            return CommissioningActionResult.Success(room.Name
                + (included ? " will be simulated." : " will not be simulated."));
        }

        /// <summary>The two tile placements - the answer to a tile that cannot be found.</summary>
        public TileSettings GetTile()
        {
            return new TileSettings
            {
                ShowOnHomePage = _settings.ShowOnHomePage,
                ShowOnRoomPage = _settings.ShowOnRoomPage
            };
        }

        /// <summary>
        /// Saves the placement and rebuilds the page.
        ///
        /// Not gated on licence: an unlicensed tile is exactly the one that may need it.
        /// </summary>
        public CommissioningActionResult SetTile(TileSettings tile)
        {
            _settings.ShowOnHomePage = tile.ShowOnHomePage;
            _settings.ShowOnRoomPage = tile.ShowOnRoomPage;
            HomeAwaySettingsStore.Save(_settings);

            Log("Tile placement saved. home=" + tile.ShowOnHomePage + " room=" + tile.ShowOnRoomPage + ".");
            RefreshUi();

            return CommissioningActionResult.Success("Tile settings saved.");
        }

        public CommissioningActionResult SetAwayMode(bool away)
        {
            return EnterAwayMode(away);
        }

        /// <summary>
        /// Runs the next recording pass now rather than waiting for the slot boundary.
        /// </summary>
        public CommissioningActionResult ForceRecord()
        {
            if (_recorder == null)
                return CommissioningActionResult.Failure("The recorder is not running.");

            // Recording while away mode is replaying would capture the driver's own output as the
            // house's habits and feed it straight back.
            if (_settings.AwayModeActive)
                return CommissioningActionResult.Failure("Vacation Mode is running, so this would replay rather than record. Set the system to Home first.");

            var result = _recorder.RunOnce();
            // Any outcome other than Succeeded is reported as a failure.
            return result.Outcome != TickOutcome.Succeeded
                ? CommissioningActionResult.Failure(result.Message)
                : CommissioningActionResult.Success(result.Message);
        }

        public CommissioningActionResult RecallScene(int sceneId)
        {
            if (!IsLicensed)
                return CommissioningActionResult.Failure("Recalling a scene needs a licence.");

            // False here surfaces as a failed action rather than a silent no-op.
            return _pyng.RecallScene(sceneId)
                ? CommissioningActionResult.Success("Recalled scene " + sceneId + ".")
                : CommissioningActionResult.Failure("Could not recall scene " + sceneId + ". " + (_pyng.LastError ?? string.Empty));
        }

        private int SafeSceneCount()
        {
            try
            {
                // A throw reads as zero scenes, so the status page still renders when the
                // processor is unreachable.
                return _pyng.GetScenes().Count;
            }
            catch
            {
                return 0;
            }

        }

        #endregion

        #region Room capability plumbing

        /// <summary>A read-only boolean property whose value comes from a delegate.</summary>
        private sealed class DelegateBoolProperty : PropertyInstance
        {
            private readonly Func<bool> _read;

            public DelegateBoolProperty(string friendlyName, Func<bool> read)
                : base(
                    DriverEntityPropertyDefinition.Create(
                        DriverEntityValueType.DotNetBoolean, DriverEntityValueType.None, null,
                        new DriverEntityLocalizedString(friendlyName, null),
                        null, null, null, null, null, null),
                    new DriverEntityPropertyMetadata(false, true, false))
            {
                _read = read;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
            {
                return new DriverEntityValue(_read());
            }
        }

        /// <summary>A read-only text property whose value comes from a delegate.</summary>
        private sealed class DelegateStringProperty : PropertyInstance
        {
            private readonly Func<string> _read;

            public DelegateStringProperty(string friendlyName, Func<string> read)
                : base(
                    DriverEntityPropertyDefinition.Create(
                        DriverEntityValueType.DotNetString, DriverEntityValueType.None, null,
                        new DriverEntityLocalizedString(friendlyName, null),
                        null, null, null, null, null, null),
                    new DriverEntityPropertyMetadata(false, true, false))
            {
                _read = read;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
            {
                // A null from the delegate is published as an empty string.
                return new DriverEntityValue(_read() ?? string.Empty);
            }
        }

        /// <summary>A command with one boolean "value" parameter, handled by a delegate.</summary>
        private sealed class DelegateCommand : CommandInstance
        {
            private const string ValueParameter = "value";

            private readonly Action<IDictionary<string, DriverEntityValue>> _execute;

            public DelegateCommand(string id, string friendlyName, Action<IDictionary<string, DriverEntityValue>> execute)
                : base(
                    id,
                    new DriverEntityCommandDefinition(
                        new Dictionary<string, DriverEntityParameterDefinition>
                        {
                            {
                                ValueParameter,
                                new DriverEntityParameterDefinition(
                                    new DriverEntityLocalizedString(ValueParameter, null),
                                    null,
                                    new DriverEntityTypeDefinition(
                                        DriverEntityValueType.DotNetBoolean, DriverEntityValueType.None,
                                        null, null, null, null, null),
                                    null, null, null, null, false, false, null)
                            }
                        },
                        null, null,
                        new DriverEntityLocalizedString(friendlyName, null)),
                    new DriverEntityCommandMetadata(false, false),
                    new[] { ValueParameter })
            {
                _execute = execute;
            }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
            {
                try
                {
                    // A throw from the handler is reported back to the platform as a Failure
                    // result instead of escaping. The callback may be absent.
                    _execute(args);
                    if (callback != null)
                        callback(DriverEntityCommandResult.Completed);
                }
                catch (Exception ex)
                {
                    // This nested class holds no reference to the entity's log, so the failure
                    // goes to the console.
                    CrestronConsole.PrintLine("[HomeAway] Room command failed: " + ex.GetBaseException().Message);
                    if (callback != null)
                        callback(DriverEntityCommandResult.Failure);
                }
            }
        }

        #endregion
    }
}
