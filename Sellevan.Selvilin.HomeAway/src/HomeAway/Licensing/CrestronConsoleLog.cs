namespace Sellevan.Selvilin.HomeAway.Licensing
{
    using Sellevan.Logging.Abstractions;
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Writes log output to the Crestron console with a <c>[HomeAway]</c> prefix, so the driver's log
    /// lines are attributable.
    /// </summary>
    public class CrestronConsoleLog : ILog, IDisposable
    {
        private const string Prefix = "[HomeAway] ";

        /// <inheritdoc />
        public LogEventLevel LogLevel { get; set; } = LogEventLevel.Debug;

        /// <inheritdoc />
        public ILog ForContext(string context) => this;

        /// <inheritdoc />
        public ILog ForContext(string context, string value) => this;

        /// <inheritdoc />
        public bool IsEnabledForLevel(LogEventLevel level) => level >= LogLevel;

        /// <inheritdoc />
        /// <remarks>This implementation has no underlying logging library, so it returns <see langword="null"/>.</remarks>
        public object GetUnderlyingLogger() => null;

        /// <inheritdoc />
        /// <remarks>This implementation filters on level alone, so named sink conditions have no effect.</remarks>
        public void SetCondition(SinkConditionType condition, bool enabled)
        {
        }

        /// <inheritdoc />
        public void Activity(string message)
        {
        }

        /// <inheritdoc />
        public void Activity(string message, string context, params object[] args)
        {
        }

        /// <inheritdoc />
        public void Event(LogEventLevel level, string message)
        {
            if (IsEnabledForLevel(level))
            {
                global::Crestron.SimplSharp.CrestronConsole.PrintLine(Prefix + message);
            }
        }

        /// <inheritdoc />
        /// <remarks>
        /// The template is filled positionally with regex rather than <c>string.Format</c>, so a
        /// mismatch between placeholders and args does not throw.
        /// </remarks>
        public void Event(LogEventLevel level, string message, params object[] args)
        {
            Event(level, SafeFormat(message, args));
        }

        /// <inheritdoc />
        public void Exception(Exception exception, string message)
        {
            global::Crestron.SimplSharp.CrestronConsole.PrintLine(Prefix + message + " : " + exception?.ToString());
        }

        /// <inheritdoc />
        public void Exception(Exception exception, string message, params object[] args)
        {
            Exception(exception, SafeFormat(message, args));
        }

        /// <inheritdoc />
        /// <remarks>Nothing to release; present to satisfy <see cref="System.IDisposable"/>.</remarks>
        public void Dispose()
        {
        }

        /// <summary>
        /// Matches a single <c>{...}</c> template token.
        /// </summary>
        private static readonly Regex TemplateToken = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

        /// <summary>
        /// Fills a message template with <paramref name="args"/>, positionally and in order.
        /// </summary>
        /// <param name="message">The template, which may hold more placeholders than args.</param>
        /// <param name="args">The values to substitute.</param>
        /// <returns>The filled message.</returns>
        /// <remarks>
        /// Placeholders beyond the args are left as they are. When nothing was substituted, the args
        /// are appended so they are not discarded.
        /// </remarks>
        internal static string SafeFormat(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }

            var index = 0;
            var formatted = TemplateToken.Replace(
                message,
                m => index < args.Length ? args[index++]?.ToString() ?? "(null)" : m.Value);

            if (index == 0)
            {
                var values = string.Join(", ", Array.ConvertAll(args, a => a == null ? "(null)" : a.ToString()));
                return message + " [" + values + "]";
            }

            return formatted;
        }
    }
}
