/*
 * Device and app identity, given three ways: as form-post fields, as query parameters, or as one
 * string.
 */
using System.Collections.Generic;

namespace DraleRel
{
    interface IDeviceId
    {
        string PublisherId { get; set; }
        string HardwareId { get; }
        string PackageName { get; }
        string AppVersion { get; }
        Dictionary<string, string> AsUrlPost();
        Dictionary<string, string> AsQuery();
        string AsString();
    }
}
