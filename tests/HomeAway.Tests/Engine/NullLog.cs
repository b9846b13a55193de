/*
 * Gives tests a logger that writes nothing: IsEnabledForLevel is false for every level, both
 * ForContext overloads return the same instance, GetUnderlyingLogger returns null and every write
 * method has an empty body.
 */
using System;
using Sellevan.Logging.Abstractions;

namespace HomeAway.Tests.Engine
{
    /// <summary>An ILog that drops everything, for code under test that must log.</summary>
    internal sealed class NullLog : ILog
    {
        /// <summary>
        /// Stored only; no other member reads it.
        /// </summary>
        public LogEventLevel LogLevel { get; set; }
        public ILog ForContext(string context) => this;
        public ILog ForContext(string context, string value) => this;
        public bool IsEnabledForLevel(LogEventLevel level) => false;
        public object GetUnderlyingLogger() => null;
        public void SetCondition(SinkConditionType condition, bool enabled) { }
        public void Activity(string message) { }
        public void Activity(string message, string context, params object[] args) { }
        public void Event(LogEventLevel level, string message) { }
        public void Event(LogEventLevel level, string message, params object[] args) { }
        public void Exception(Exception exception, string message) { }
        public void Exception(Exception exception, string message, params object[] args) { }
    }
}
