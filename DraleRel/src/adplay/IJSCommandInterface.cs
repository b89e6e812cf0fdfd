/*
 * Declares four asynchronous calls, each returning Task<bool>: a finished command by name, changed
 * properties as a JsonObject, a video-complete event and an MRAID close request.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.adplay
{
    internal interface IJSCommandInterface
    {
        global::System.Threading.Tasks.Task<bool> notifyCommandComplete(string command);
        global::System.Threading.Tasks.Task<bool> notifyPropertiesChange(global::Windows.Data.Json.JsonObject changedProperties);
        global::System.Threading.Tasks.Task<bool> fireVideoCompleteEvent();
        global::System.Threading.Tasks.Task<bool> requestMRAIDClose();
    }
}
#pragma warning restore 108
#pragma warning restore 114
