// Stand-in for the maker's logging interfaces (Sellevan.Logging.Abstractions): only the members the
// driver and the engine call.
using System;

namespace Sellevan.Logging.Abstractions
{
    public enum LogEventLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    /// <summary>A named sink condition that a log can switch on or off.</summary>
    public enum SinkConditionType
    {
        Console
    }

    public interface ILog
    {
        LogEventLevel LogLevel { get; set; }
        ILog ForContext(string context);
        ILog ForContext(string context, string value);
        bool IsEnabledForLevel(LogEventLevel level);
        object GetUnderlyingLogger();
        void SetCondition(SinkConditionType condition, bool enabled);
        void Activity(string message);
        void Activity(string message, string context, params object[] args);
        void Event(LogEventLevel level, string message);
        void Event(LogEventLevel level, string message, params object[] args);
        void Exception(Exception exception, string message);
        void Exception(Exception exception, string message, params object[] args);
    }
}
