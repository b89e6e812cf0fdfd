/*
 * Parses an ad-request response body and reports whether its template_type is flexview. Malformed
 * or non-object JSON is logged and leaves an empty object, so later lookups return their defaults.
 */
using System;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel.shared.server
{
    internal class RequestAdResponse
    {
        private JsonObject m_jsonObject;
        private IDiagnosticLog m_log;

        public RequestAdResponse(string jsonString, IDiagnosticLog log)
        {
            this.m_log = log;
            this.m_jsonObject = new JsonObject();
            try
            {
                this.m_jsonObject = JsonValue.Parse(jsonString).GetObject();
            }
            catch (Exception ex)
            {
                MiscUtils.SafelyWriteErrorToLog(m_log, ex);
            }
        }

        /// <summary>
        /// A missing key gives the empty string; "flexview" makes IsFlexViewTemplate true, but
        /// "FlexView" does not.
        /// </summary>
        internal string GetTemplateType()
        {
            return m_jsonObject.GetNamedString("template_type", string.Empty);
        }

        internal bool IsFlexViewTemplate()
        {
            return "flexview".Equals(GetTemplateType());
        }
    }
}
