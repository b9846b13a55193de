using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Sellevan.Logging.Abstractions;

[assembly: InternalsVisibleTo("HomeAway.Tests")]

namespace Sellevan.HomeAway.Engine.Events
{
    /// <summary>One day's A/V windows.</summary>
    public sealed class DailyEventPlan
    {
        public DailyEventPlan(DateTime date, EventWindow morning, EventWindow evening)
        {
            Date = date;
            Morning = morning;
            Evening = evening;
        }

        /// <summary>The local date the plan is for.</summary>
        public DateTime Date { get; private set; }
        public EventWindow Morning { get; private set; }
        public EventWindow Evening { get; private set; }
    }

    /// <summary>
    /// Plans the morning and evening A/V windows each day (at start and at local midnight) and
    /// raises each window's start and end when the clock reaches it.
    /// </summary>
    public sealed class DailyEventService : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        private readonly ILog _log;
        private readonly Random _random = new Random();
        private readonly object _gate = new object();
        private Timer _timer;
        private DateTime _lastPoll;

        public DailyEventService(ILog log)
        {
            _log = log;
        }

        public event EventHandler MorningStarted;
        public event EventHandler MorningEnded;
        public event EventHandler EveningStarted;
        public event EventHandler EveningEnded;

        /// <summary>Raised each time a day is planned.</summary>
        public event EventHandler WindowsChanged;

        /// <summary>The current day's plan; null before <see cref="Start"/>.</summary>
        public DailyEventPlan Today { get; private set; }

        public void Start()
        {
            Poll(DateTime.Now);
            _timer = new Timer(_ => OnTimer(), null, PollInterval, PollInterval);
        }

        public void Dispose()
        {
            var timer = _timer;
            _timer = null;
            if (timer != null) timer.Dispose();
        }

        private void OnTimer()
        {
            // An exception escaping a timer callback would end the host process.
            try
            {
                Poll(DateTime.Now);
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "A/V event poll failed");
            }
        }

        /// <summary>
        /// Plans the day when the date is new, otherwise raises every boundary passed since the
        /// previous poll, in order. Boundaries already past when a day is planned are not raised.
        /// </summary>
        internal void Poll(DateTime now)
        {
            lock (_gate)
            {
                if (Today == null || Today.Date != now.Date)
                {
                    Today = new DailyEventPlan(now.Date,
                        RandomEventScheduler.Pick(RandomEventScheduler.MorningDefaults, _random),
                        RandomEventScheduler.Pick(RandomEventScheduler.EveningDefaults, _random));
                    _lastPoll = now;
                    _log.Event(LogEventLevel.Info, $"A/V windows for {now:yyyy-MM-dd}: morning {Describe(Today.Morning)}, evening {Describe(Today.Evening)}.");
                    WindowsChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                Boundary(now, Today.Morning.Start, "Morning window started", MorningStarted);
                Boundary(now, Today.Morning.End, "Morning window ended", MorningEnded);
                Boundary(now, Today.Evening.Start, "Evening window started", EveningStarted);
                Boundary(now, Today.Evening.End, "Evening window ended", EveningEnded);
                _lastPoll = now;
            }
        }

        private void Boundary(DateTime now, TimeSpan at, string what, EventHandler handler)
        {
            var moment = now.Date + at;
            if (moment <= _lastPoll || moment > now) return;
            _log.Event(LogEventLevel.Info, $"{what} ({at:hh\\:mm}).");
            handler?.Invoke(this, EventArgs.Empty);
        }

        private static string Describe(EventWindow window) => $"{window.Start:hh\\:mm}-{window.End:hh\\:mm}";
    }
}
