/*
 * Implements IDiagnosticLog by passing every call unformatted to one consumer, fixed at
 * construction. The consumer is told the called method's level and type T, so it can tell which
 * class logged.
 */
namespace DraleRel
{
    /// <summary>
    /// Passes each entry to the consumer with the type it was made for.
    /// </summary>
    internal class Logger<T> : IDiagnosticLog
    {
        ILogConsumer m_consumer;

        public Logger(ILogConsumer consumer)
        {
            m_consumer = consumer;
        }

        /// <summary>
        /// params lets callers pass a format and its arguments, as in Log.Warn("Video {0} ...",
        /// source, timeout).
        /// </summary>
        public void Trace(params object[] values) { m_consumer.Log(typeof(T), LogLevel.Trace, values); }
        public void Debug(params object[] values) { m_consumer.Log(typeof(T), LogLevel.Debug, values); }
        public void Info(params object[] values) { m_consumer.Log(typeof(T), LogLevel.Info, values); }
        public void Warn(params object[] values) { m_consumer.Log(typeof(T), LogLevel.Warn, values); }
        public void Error(params object[] values) { m_consumer.Log(typeof(T), LogLevel.Error, values); }
        public void Fatal(params object[] values) { m_consumer.Log(typeof(T), LogLevel.Fatal, values); }
    }
}
