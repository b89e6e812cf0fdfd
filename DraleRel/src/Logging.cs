/*
 * Two logging contracts: a consumer receives the source type and the level with the values, while
 * a diagnostic log offers one method per level.
 */
using System;

namespace DraleRel
{
    interface ILogConsumer
    {
        void Log(Type t, LogLevel level, params object[] values);
    }

    interface IDiagnosticLog
    {
        void Trace(params object[] values);
        void Info(params object[] values);
        void Warn(params object[] values);
        void Error(params object[] values);
        void Fatal(params object[] values);
        void Debug(params object[] values);
    }
}
