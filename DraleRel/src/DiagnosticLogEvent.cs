/*
 * Formats a log event as one line: the time of formatting (not of the event), given as day/month
 * and time to milliseconds, then the level, the short name of the source type and the message.
 * When an exception is attached, its message and stack trace are added after a line break.
 */
using System;
using DraleRel.utils;
using DraleRel.shared;
using DraleRel.shared.Models;

namespace DraleRel
{
    public sealed partial class DiagnosticLogEvent : IDiagnosticLogEventClass
    {
        public Exception Exception { get; internal set; }
        public LogLevel Level { get; internal set; }
        public string Message { get; internal set; }
        public Type Type { get; internal set; }

        public override string ToString()
        {
            return String.Format("{0} {1} {2} {3} {4}",
                DateTime.Now.ToString("dd/MMM HH:mm:ss.fff"),
                this.Level.ToString(),
                this.Type.Name,
                this.Message,
                (this.Exception != null ? this.Exception.Message + "\r\n" + this.Exception.StackTrace : "")
            );
        }
    }
}
