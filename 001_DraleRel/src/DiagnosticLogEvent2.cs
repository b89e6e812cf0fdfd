using System;
using DraleRel.utils;
using DraleRel.shared;
using DraleRel.shared.Models;

namespace DraleRel
{
    internal sealed partial class DiagnosticLogEvent2 : IDiagnosticLogEventClass
    {
        /// <summary>
        /// Produces one line in the form: time, level, type name, message, then any exception
        /// message and stack trace.
        /// </summary>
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
