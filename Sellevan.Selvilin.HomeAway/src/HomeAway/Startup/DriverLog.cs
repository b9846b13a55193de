using System;
using System.Globalization;
using System.IO;
using Crestron.SimplSharp;
using Sellevan.Logging.Abstractions;
using Sellevan.Selvilin.HomeAway.Licensing;

namespace Sellevan.Selvilin.HomeAway.Startup
{
    /// <summary>
    /// The driver's log: every line to the console and to a daily file under
    /// <see cref="CrestronFileHelperClass.BaseLogPathTemplate"/>, tagged with the instance and the
    /// context it was made for.
    /// </summary>
    public sealed class DriverLog : ILog
    {
        private static readonly object FileGate = new object();

        private readonly string _folder;
        private readonly string _instanceId;
        private readonly string _tag;

        private DriverLog(string folder, string instanceId, string tag, LogEventLevel level)
        {
            _folder = folder;
            _instanceId = instanceId;
            _tag = tag;
            LogLevel = level;
        }

        /// <summary>
        /// The log of one driver instance, writing to <c>&lt;template with sku&gt;/&lt;instanceId&gt;-yyyyMMdd.log</c>.
        /// </summary>
        public static ILog ForInstance(string sku, string version, string instanceId)
        {
            return new DriverLog(
                string.Format(CultureInfo.InvariantCulture, CrestronFileHelperClass.BaseLogPathTemplate, sku),
                instanceId, sku + " " + version + " " + instanceId, LogEventLevel.Debug);
        }

        public LogEventLevel LogLevel { get; set; }

        public ILog ForContext(string context) => new DriverLog(_folder, _instanceId, _tag + " " + context, LogLevel);

        public ILog ForContext(string context, string value) => ForContext(context + "=" + value);

        public bool IsEnabledForLevel(LogEventLevel level) => level >= LogLevel;

        /// <remarks>There is no underlying logging library.</remarks>
        public object GetUnderlyingLogger() => null;

        /// <remarks>Both sinks always write; only the level filters.</remarks>
        public void SetCondition(SinkConditionType condition, bool enabled)
        {
        }

        public void Activity(string message) => Event(LogEventLevel.Info, message);

        public void Activity(string message, string context, params object[] args) =>
            ForContext(context).Event(LogEventLevel.Info, message, args);

        public void Event(LogEventLevel level, string message) => Write(level, message);

        public void Event(LogEventLevel level, string message, params object[] args) =>
            Write(level, CrestronConsoleLog.SafeFormat(message, args));

        public void Exception(Exception exception, string message) =>
            Write(LogEventLevel.Error, message + " : " + exception);

        public void Exception(Exception exception, string message, params object[] args) =>
            Exception(exception, CrestronConsoleLog.SafeFormat(message, args));

        private void Write(LogEventLevel level, string message)
        {
            if (!IsEnabledForLevel(level))
            {
                return;
            }

            var now = DateTime.Now;
            var line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                       + " " + level + " [" + _tag + "] " + message;
            CrestronConsole.PrintLine("[HomeAway] " + line);

            // A log that cannot be written must never stop the driver; the console line stands.
            try
            {
                lock (FileGate)
                {
                    Directory.CreateDirectory(_folder);
                    File.AppendAllText(
                        Path.Combine(_folder, _instanceId + "-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                        line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
