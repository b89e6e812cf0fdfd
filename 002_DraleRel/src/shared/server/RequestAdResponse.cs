using System;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel.shared.server
{
    internal class RequestAdResponse
    {
        JsonObject m_jsonObject;
        IDiagnosticLog m_log;

        public RequestAdResponse(string jsonString, IDiagnosticLog log)
        {
            m_log = log;
            // Starts as an empty object so that a parse failure still leaves every lookup working
            // and returning its default.
            m_jsonObject = new JsonObject();
            try
            {
                m_jsonObject = JsonValue.Parse(jsonString).GetObject();
            }
            catch (Exception e)
            {
                MiscUtils.SafelyWriteErrorToLog(m_log, e);
            }
        }

        internal string GetTemplateType()
        {
            // Returns empty when the key is absent; a key holding a non-string value is not
            // covered by this default.
            return m_jsonObject.GetNamedString("template_type", string.Empty);
        }

        internal bool IsFlexViewTemplate()
        {
            // Exact, case-sensitive comparison, so "FlexView" does not match.
            return "flexview".Equals(GetTemplateType());
        }
    }
}
