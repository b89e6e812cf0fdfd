/*
 * Static helpers for an ad toolkit. They cover epoch time and MD5 conversions, loading embedded
 * resources, running work on the UI thread, reading typed JSON values, and a two-way conversion
 * between flat bracket-keyed string dictionaries and nested JSON. They also build ad report
 * parameter sets from an AdSession, parse ad server responses, wrap semaphores, and classify
 * exceptions. DictionaryToJson sends each key through setValue and then lets replaceToArray turn
 * integer-keyed objects into arrays; JsonToDictionary flattens the other way, writing array items
 * as index keys. The only shared mutable state is the cached version string, guarded by s_lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Devices.Enumeration.Pnp;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using DraleRel.adplay;

namespace DraleRel.utils
{
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Net.Http;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Windows.Graphics.Display;
    using Windows.Media.MediaProperties;
    using Windows.Networking.Connectivity;
    using Windows.System;
    using Windows.UI.Xaml.Input;
    using Windows.UI.Xaml.Media;

    /// <summary>
    /// Holds extension methods on IDictionary, JsonObject and object, plus plain static helpers;
    /// the static fields at the bottom are the cached SDK version, its lock, and the file-name and
    /// archive-signature constants.
    /// </summary>
    internal static class MiscUtils
    {
        /// <summary>
        /// Property key passed to PnpObject.FindAllAsync in GetWindowsVersionAsync; the ",3" and
        /// ",9" suffixes pick two separate properties from the same key set, read back as the
        /// driver version and provider strings.
        /// </summary>
        private const string DeviceDriverKey = "{A8B865DD-2E3D-4094-AD97-E593A70C75D6}";
        private const string DeviceDriverVersionKey = DeviceDriverKey + ",3";
        private const string DeviceDriverProviderKey = DeviceDriverKey + ",9";
        /// <summary>
        /// Device query used by GetWindowsVersionAsync so that only devices whose ContainerId
        /// equals this exact value are returned.
        /// </summary>
        private const string RootContainer = "{00000000-0000-0000-FFFF-FFFFFFFFFFFF}";
        private const string RootContainerQuery = "System.Devices.ContainerId:=\"" + RootContainer + "\"";

        /// <summary>
        /// Adds only keys that first lacks, so values already in first always win. Example: first
        /// {a:1} merged with {a:2, b:3} gives {a:1, b:3}. A null on either side makes the call do
        /// nothing, and the report builders rely on it to combine several AsUrlPost dictionaries
        /// without duplicate-key errors.
        /// </summary>
        public static void Merge<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            if (second == null || first == null)
            {
                return;
            }

            foreach (KeyValuePair<TKey, TValue> item in second)
            {
                if (!first.ContainsKey(item.Key))
                {
                    first.Add(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Treats timestamp as seconds after 1970-01-01 UTC and converts the result to the device's
        /// local zone. Example: 86400 gives 1970-01-02 00:00 UTC, shown in local time.
        /// </summary>
        public static DateTime ConvertLocalTimeFromTimestamp(double timestamp)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dt.AddSeconds(timestamp).ToLocalTime();
        }

        /// <summary>
        /// Inverse of ConvertLocalTimeFromTimestamp, floored to whole seconds. A DateTime of
        /// Unspecified kind is taken as local by ToUniversalTime. Example: 1970-01-01 00:00:01.9
        /// UTC gives 1; half a second before the epoch gives -1.
        /// </summary>
        public static double ConvertToTimestamp(DateTime date)
        {
            DateTime init = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return Math.Floor((date.ToUniversalTime() - init).TotalSeconds);
        }

        /// <summary>
        /// Hashes the string's UTF-16 code units (two bytes per char, copied straight from the char
        /// array), not UTF-8, so the hash differs from one over UTF-8 text; the 16-byte digest
        /// comes back as 32 hex characters. A null str throws.
        /// </summary>
        public static string GetStringMD5(string str)
        {
            var bytes = new byte[str.Length * sizeof(Char)];

            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);

            IBuffer buffer = bytes.AsBuffer();
            HashAlgorithmProvider alg = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);

            var hashedData = alg.HashData(buffer);
            return CryptographicBuffer.EncodeToHexString(hashedData);
        }

        /// <summary>
        /// Reads the whole file into memory before hashing, so memory use grows with file size.
        /// </summary>
        public static async Task<string> GetFileMD5Async(StorageFile file)
        {
            IBuffer buffer = await FileIO.ReadBufferAsync(file);

            HashAlgorithmProvider alg = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);

            var hashedData = alg.HashData(buffer);
            return CryptographicBuffer.EncodeToHexString(hashedData);
        }

        /// <summary>
        /// The resource is looked up as ns + "." + name in the assembly that defines ZentezaAd.
        /// GetManifestResourceStream returns null for an unknown name, so the name must match an
        /// embedded resource exactly. The bytes are decoded as UTF-8.
        /// </summary>
        public static string LoadText(string name, string ns = "DraleRel")
        {
            using (var stream = typeof(ZentezaAd).GetTypeInfo().Assembly.GetManifestResourceStream(ns + "." + name))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    byte[] result = ms.ToArray();
                    return Encoding.UTF8.GetString(result, 0, result.Length);
                }
            }
        }

        /// <summary>
        /// Same resource lookup as LoadText, but the bytes are copied into an in-memory
        /// random-access stream, which BitmapImage.SetSource accepts.
        /// </summary>
        public static BitmapImage LoadImageFromResource(string name, string ns = "DraleRel")
        {
            using (var stream = typeof(ZentezaAd).GetTypeInfo().Assembly.GetManifestResourceStream(ns + "." + name))
            {
                var randomAccessStream = new InMemoryRandomAccessStream();
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    byte[] result = ms.ToArray();
                    var imgStream = randomAccessStream.AsStreamForWrite();
                    imgStream.Write(result, 0, result.Length);
                    imgStream.Flush();
                    // Rewinding is required; otherwise SetSource would start reading at the end of
                    // the data just written.
                    imgStream.Seek(0, SeekOrigin.Begin);
                }
                BitmapImage image = new BitmapImage();
                image.SetSource(randomAccessStream);
                return image;
            }
        }

        /// <summary>
        /// Automation id is the control's Name plus "_Zenteza"; an unnamed control gets just
        /// "_Zenteza".
        /// </summary>
        internal static void SetZentezaAutomationID(FrameworkElement control)
        {
            control.SetValue(AutomationProperties.AutomationIdProperty, string.Format("{0}_Zenteza", control.Name));
        }

        // When the app isn't focused, the control can't acually listen for click events.
        // This method attempts to handle it so that click events are still dispatch.
        public static async Task ExecuteTaskInUIThreadAsync(Func<Task> action, IDiagnosticLog log = null)
        {
            // If we have thread access (same thread as UI), we can simply call the action and return.
            if (Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                // Already on the UI thread: the action is awaited in place and any exception is
                // logged, not rethrown, so the caller always completes normally.
                try
                {
                    await action();
                }
                catch (Exception ex) { SafelyWriteErrorToLog(log, ex); }
                return;
            }

            // Create a task completion source so that we can wait for the below to complete before moving on.
            var taskComplete = new TaskCompletionSource<bool>();

            // Execute the action inside of the UI thread. On the UI thread, we need to await
            // until action completes and then set our task result.
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal,
                    async () =>
                    {
                        // RunAsync takes a void handler, so this async lambda returns to the
                        // dispatcher at its first await; the completion source is what lets the
                        // caller wait for the whole action, not just its first synchronous part.
                        try
                        {
                            await action();
                            taskComplete.SetResult(true);
                        }
                        catch (Exception ex)
                        {
                            // Failure completes the source with false rather than with the
                            // exception, so the awaiting caller still finishes without error and
                            // the exception is only logged.
                            SafelyWriteErrorToLog(log, ex);
                            taskComplete.SetResult(false);
                        }
                    });

            // Await until task is complete
            await taskComplete.Task;
        }

        /// <summary>
        /// A null log means the exception is dropped without any record.
        /// </summary>
        internal static void SafelyWriteErrorToLog(IDiagnosticLog log, Exception ex)
        {

            if (log != null)
            {
                log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Used with a call to lambda that returns nothing (void). Executes action on the UI Thread if not already.
        /// </summary>
        public static async Task ExecuteActionInUIThreadAsync(Action action, IDiagnosticLog log = null)
        {
            // If we have thread access, we can simply run the action and continue.
            if (Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                // Null action is allowed on both paths through ?.Invoke and simply does nothing.
                try
                {
                    action?.Invoke();
                }
                catch (Exception e)
                {
                    SafelyWriteErrorToLog(log, e);

                }
                return;
            }

            // Otherwise, execute the action on the UI thread.
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                CoreDispatcherPriority.Normal, () =>
                {
                    // This lambda is synchronous, so awaiting RunAsync already covers the whole
                    // action and no completion source is needed, unlike
                    // ExecuteTaskInUIThreadAsync.
                    try
                    {
                        action?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        SafelyWriteErrorToLog(log, ex);
                    }
                }).AsTask();
        }

        /// <summary>
        /// Any exception from GetNamedValue (missing key, JSON null, failed conversion) turns into
        /// false with result set to failValue. Example: {"n":null} read as int gives false and the
        /// failValue.
        /// </summary>
        public static bool TryGetNamedValue<T>(JsonObject obj, string valueName, out T result, T failValue = default(T))
        {
            try
            {
                result = GetNamedValue<T>(obj, valueName);
                return true;
            }
            catch (Exception)
            {
                result = failValue;
                return false;
            }
        }

        /// <summary>
        /// Evaluates jsCommand through the page's eval on the UI thread and returns its string
        /// result. The closure writes result, so the caller gets string.Empty when webView is null
        /// or the script throws.
        /// </summary>
        public static async Task<string> InvokeScriptAsync(IDiagnosticLog Log, WebView webView, string jsCommand)
        {
            string result = string.Empty;
            if (webView == null)
                return result;

            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                try
                {
                    // WebView.InvokeScriptAsync has to run on the UI thread, which is why the call
                    // is wrapped in ExecuteTaskInUIThreadAsync.
                    result = await webView.InvokeScriptAsync("eval", new string[] { jsCommand });
                }
                catch (Exception e)
                {
                    Log.Error("InvokeScriptAsync : JSCommand {0} With exception.", jsCommand, e);
                }
            });

            return result;
        }

        /// <summary>
        /// Returns null for a JSON null without logging. A missing key or a value that can't be
        /// converted also returns null, but those cases log a warning when a log is given. Other
        /// JSON types go through Convert.ChangeType, so the number 3 comes back as "3".
        /// </summary>
        public static string GetStringValue(this JsonObject obj, string valueName, IDiagnosticLog log)
        {
            try
            {
                if (obj.GetNamedValue(valueName).ValueType == JsonValueType.Null)
                {
                    return null;
                }

                return GetNamedValue<string>(obj, valueName);
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.Warn(string.Format("Couldn't convert JSON value {0} to String. {1} {2}", valueName,
                        obj, e.ToString()));
                }
                return null;
            }
        }

        // To convert json value to type T
        public static T GetNamedValue<T>(this JsonObject obj, string valueName)
        {
            // Picks the getter that matches the stored JSON type and hands the result to
            // Convert.ChangeType for T. Example: the number 2.7 read as int gives 3, because
            // Convert rounds to the nearest integer (2.5 gives 2, rounding to even). The boolean
            // true read as string gives "True".
            try
            {
                T ret = default(T);
                var value = obj.GetNamedValue(valueName);

                switch (value.ValueType)
                {
                    // A JSON null always throws here, so callers that accept null must check
                    // ValueType first, as GetStringValue does.
                    case JsonValueType.Null:
                        throw new ArgumentNullException(valueName, "Value is null");
                    case JsonValueType.Boolean:
                        ret = (T)Convert.ChangeType(value.GetBoolean(), typeof(T));
                        break;
                    case JsonValueType.Number:
                        ret = (T)Convert.ChangeType(value.GetNumber(), typeof(T));
                        break;
                    case JsonValueType.String:
                        ret = (T)Convert.ChangeType(value.GetString(), typeof(T));
                        break;
                    case JsonValueType.Array:
                        ret = (T)Convert.ChangeType(value.GetArray(), typeof(T));
                        break;
                    case JsonValueType.Object:
                        ret = (T)Convert.ChangeType(value.GetObject(), typeof(T));
                        break;
                }

                return ret;
            }
            catch (Exception e)
            {
                //If we threw Null above, we'll simply have
                //an outer exception wrapping it.. so check for that
                if (e.GetType() == typeof(Exception))
                {
                    //wrap exception we understand
                    throw new ArgumentException(e.Message, valueName, e);
                }
                else
                {
                    // Only an exception whose runtime type is exactly Exception is rewrapped as an
                    // ArgumentException naming valueName; every more specific type, including the
                    // ArgumentNullException thrown above, leaves through this branch.
                    throw e;
                }
            }
        }

        #region JSON <-> Dictionary<string, string> conversions

        // Replace specific object types with arrays if we detect that the keys are all 0-indexed incrementing integers.
        //	Returns true if we replaced children in this object. 
        private static bool replaceToArray(IJsonValue root)
        {
            // Only JSON objects can be turned into arrays; every other value makes the caller keep
            // it as it is.
            if (root.ValueType != JsonValueType.Object)
            {
                return false;
            }

            // isIndexed starts true and drops to false at the first key that is not an integer;
            // once false it never goes back.
            bool isIndexed = true;
            List<int> index = new List<int>();
            int keyIndex = 0;
            var obj = root.GetObject();

            // We need to keep ref in a separate list because we'll be modifying the dictionary inside of
            // the below loop otherwise.
            var objKeys = new List<string>();
            // Snapshot of the keys, because the loop below removes and re-adds members of obj.
            objKeys.AddRange(obj.Keys);

            foreach (var key in objKeys)
            {
                // Iterate through child elements and recursively replace those with arrays
                if (replaceToArray(obj[key]))
                {
                    // (If we replaced child elements, we need to fix this object as well.)
                    var newArray = new JsonArray();

                    // Build our array in the correct order
                    var inner = obj[key].GetObject();
                    // A child returns true only if its keys are the integers 0..n-1, so int.Parse
                    // cannot fail here. Sorting the parsed numbers puts "10" after "9" instead of
                    // after "1", as string order would.
                    var sortedKeys = inner.Keys.Select(a => int.Parse(a)).ToArray();
                    Array.Sort(sortedKeys);
                    foreach (var i in sortedKeys)
                    {
                        newArray.Add(inner[i.ToString()]);
                    }

                    // Replace array in current element
                    obj.Remove(key);
                    // The old member is removed first so that Add can put the array under the same
                    // key.
                    obj.Add(key, newArray);
                }

                // If remains true, we know the key we're iterating over is a number from our check, so
                // we can add it to our indices list.
                if (isIndexed && int.TryParse(key, out keyIndex))
                {
                    // Example: keys 0, 1 and 2 give count 3, min 0 and max 2, so the object
                    // becomes an array; keys 0 and 2 give max 2, not 1, so it stays an object.
                    index.Add(keyIndex);
                }
                else
                {
                    isIndexed = false;
                }
            }

            // Check if keys are actually incrementing from 0
            return isIndexed && index.Count > 0 && index.Min() == 0 && index.Max() == (index.Count - 1);
        }

        // Splits the 'key' tokens into a list like a[b]c => Object["a"].Object["b"].Object["c"] and
        //	Inserts value into the location.
        private static void setValue(JsonObject root, string[] key, string value, bool forceStringType)
        {
            // An empty key path or a null value adds nothing. Example path: the key
            // "request[plays][0][startTime]" arrives here as ["request","plays","0","startTime"].
            if (key.Length == 0 || value == null)
            {
                return;
            }

            // We're left with our base case when only one key is left.
            if (key.Length == 1)
            {
                // Find special prefixes to determine how the value should be treated.
                if (key[0].StartsWith("s(") && key[0].EndsWith(")"))
                {
                    // Strip prefix and set forceString so that we don't do any type checking.
                    key[0] = key[0].Substring(2, key[0].Length - 3);
                    // Example: "s(value)" has length 8, so Substring(2, 5) leaves "value". The
                    // s(...) form is recognized only on the last path segment.
                    forceStringType = true;
                }

                // Double is checked first in order for "25." to be parsed as a double instead of a String.
                double d = 0;
                // en-US parsing with NumberStyles.Number accepts a sign, a decimal point and
                // thousands separators, so "1,000" becomes the number 1000 and "25." becomes 25.
                // The test runs before the boolean and array checks.
                if (double.TryParse(value,
                            System.Globalization.NumberStyles.Number,
                            new System.Globalization.CultureInfo("en-US"), out d) && !forceStringType)
                {
                    // A value that parsed but is NaN or infinite adds nothing and falls through to
                    // the return after the chain.
                    if (!double.IsNaN(d) && !double.IsInfinity(d))
                    {
                        root.Add(key[0], JsonValue.CreateNumberValue(d));
                        return;
                    }
                }
                else if ((value.ToLower() == "true" || value.ToLower() == "false") && !forceStringType)
                {
                    // bool.Parse ignores case, so "TRUE" and "False" also become JSON booleans.
                    root.Add(key[0], JsonValue.CreateBooleanValue(bool.Parse(value)));
                    return;
                }
                else if (value.Contains("[") && JsonArray.TryParse(value, out JsonArray array))
                {
                    // Only a value that is a JSON array is added as one; other text with a bracket
                    // stays a string.
                    root.Add(key[0], array);
                    return;
                }
                else
                {
                    // (We send empty string values with this token)
                    if (Constants.k_emptyJsonValue.Equals(value))
                    {
                        // Constants.k_emptyJsonValue is the marker used to send an empty string;
                        // it is swapped for string.Empty before storing.
                        value = string.Empty;
                    }

                    // Anything that is not a finite number, a boolean or a parseable JSON array is
                    // stored as a JSON string.
                    root.Add(key[0], JsonValue.CreateStringValue(value));
                    return;
                }

                // Reached only when the value parsed as a number that was NaN or infinite and was
                // not forced to a string.
                return;
            }

            // If we don't have a member object to insert to, create it
            if (!root.ContainsKey(key[0]))
            {
                // Intermediate objects are created on demand. If an earlier key already stored a
                // number or string under key[0], the GetObject call below throws.
                root.Add(key[0], new JsonObject());
            }

            // Recursive append to sub-object type with the sub-key
            setValue(root[key[0]].GetObject(), key.Skip(1).ToArray(), value, forceStringType);
        }

        /// <summary>
        /// Clamps volume to [0, 1] and logs when it had to change it. Example: 1.4 gives 1 and -0.2
        /// gives 0. NaN passes through Math.Min and Math.Max as NaN.
        /// </summary>
        internal static double MakeSureVolumeInRange(double volume, IDiagnosticLog log)
        {
            // Make sure volume is in the range [0,1]
            var result = Math.Min(1, Math.Max(0, volume));

            if (result != volume && log != null)
            {
                log.Warn(String.Format("Adjusted Volume from {0} to {1}", volume, result));
            }

            return result;
        }

        /// <summary>
        /// {0:0.##} writes at most two decimals, so 0.456 becomes "0.46" and 1 becomes "1". The
        /// doubled braces are escapes that come out as single braces in the script text.
        /// </summary>
        internal static string GetHtml5VolumeControlJavascript(double volume, IDiagnosticLog log)
        {
            volume = MakeSureVolumeInRange(volume, log);

            var script =
                @"  var videos = document.querySelectorAll('video'),
                            audios = document.querySelectorAll('audio');
                            [].forEach.call(videos, function(video) {{ video.volume = {0:0.##}; }});
                            [].forEach.call(audios, function(audio) {{ audio.volume = {0:0.##}; }} ); ";

            // The number is written with a decimal point whatever the device culture, as the script
            // needs.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, script, volume);
        }

        /// <summary>
        /// The window.Howler &amp;&amp; guard makes the script do nothing on pages without a global
        /// Howler object.
        /// </summary>
        internal static string GetHowlerVolumeJavaScript(double volume, IDiagnosticLog log)
        {
            volume = MakeSureVolumeInRange(volume, log);

            return string.Format(System.Globalization.CultureInfo.InvariantCulture, @"window.Howler && window.Howler.volume({0:0.##});", volume);
        }

        /// <summary>
        /// Null gives null. Example: {"a[b]":"1","a[c]":"x","p[0]":"u","p[1]":"v"} becomes
        /// {"a":{"b":1,"c":"x"},"p":["u","v"]}. Numbers and booleans are detected unless
        /// forceStringType is set or a key uses the s(...) form.
        /// </summary>
        public static JsonObject DictionaryToJson(Dictionary<string, string> dict, bool forceStringType = false)
        {
            if (dict == null)
            {
                return null;
            }

            JsonObject result = new JsonObject();

            foreach (var kvp in dict)
            {
                // Split key apart by '[token]' and pass remaining to an array
                // Our current protocols don't need to support a[b]c = ABC, so we're going to remove
                // our empty entry :)
                setValue(result, kvp.Key.Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries), kvp.Value, forceStringType);
            }

            // The return value is ignored, so the top-level object is never turned into an array
            // even when its own keys are 0..n-1; only nested objects are.
            replaceToArray(result);

            return result;
        }

        /// <summary>
        /// Flattens nested JSON into bracket keys, the reverse of DictionaryToJson. Example:
        /// {"a":{"b":[true,"x"]}} gives {"a[b][0]":"true","a[b][1]":"x"}. JSON nulls are left out.
        /// Because sub-results go through Merge, a flattened key that already exists keeps its
        /// first value.
        /// </summary>
        public static Dictionary<string, string> JsonToDictionary(JsonObject obj, string keyPrefix = "")
        {
            if (obj == null)
            {
                return null;
            }

            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (var kvp in obj)
            {
                if (kvp.Value.ValueType == JsonValueType.Object)
                {
                    result.Merge(JsonToDictionary(kvp.Value.GetObject(),
                        keyPrefix.Length == 0 ? kvp.Key : string.Format("{0}[{1}]", keyPrefix, kvp.Key)));
                }
                else if (kvp.Value.ValueType == JsonValueType.Array)
                {
                    // Array items are put in a temporary object keyed "0", "1", ... so the
                    // recursive call writes them as prefix[key][index].
                    var arrayInObject = new JsonObject();
                    var index = 0;
                    foreach (var childItem in kvp.Value.GetArray())
                    {
                        arrayInObject.Add(index.ToString(), childItem);
                        index++;
                    }

                    result.Merge(JsonToDictionary(arrayInObject,
                        keyPrefix.Length == 0 ? kvp.Key : string.Format("{0}[{1}]", keyPrefix, kvp.Key)));
                }
                else if (kvp.Value.ValueType != JsonValueType.Null)
                {
                    // HACK: remove '"' before and after result; a string is taken unescaped
                    result.Add(keyPrefix.Length == 0 ? kvp.Key : string.Format("{0}[{1}]", keyPrefix, kvp.Key),
                        kvp.Value.ValueType == JsonValueType.String ? kvp.Value.GetString() : Regex.Replace(kvp.Value.Stringify(), "^(\")|(\")$", ""));
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Returns the assembly version cut to at most three parts and caches it in s_version under
        /// s_lock; any exception returns the fixed fallback instead.
        /// </summary>
        internal static string GetSDKVersion()
        {
            try
            {
                lock (s_lock)
                {
                    if (!string.IsNullOrWhiteSpace(s_version))
                    {
                        return s_version;
                    }

                    s_version = typeof(MiscUtils).GetTypeInfo().Assembly.GetName().Version.ToString();

                    int periodCount = s_version.Split('.').Length - 1;
                    while (periodCount > 2)
                    {
                        s_version = s_version.Substring(0, s_version.LastIndexOf('.'));
                        periodCount = s_version.Split('.').Length - 1;
                    }

                    return s_version;
                }
            }
            catch (Exception)
            {
                // hard fail
                return "6.1.0";
            }
        }

        // Peeks into stream and checks if it's a ZIP
        public static bool isZipArchive(Stream stream)
        {
            // Looks only at the first four bytes. A stream shorter than that leaves the rest of
            // lead as zero. The stream has to be seekable.
            byte[] lead = new byte[4];

            stream.Read(lead, 0, 4);

            // Either the 4-byte ZIP local-header signature or the 2-byte GZIP magic number
            // matches, read as little-endian integers (the GZIP one unsigned, as its constant).
            bool result = BitConverter.ToInt32(lead, 0) == ZIP_LEAD_BYTES ||
                BitConverter.ToUInt16(lead, 0) == GZIP_LEAD_BYTES;

            // Reset stream back to before operation
            stream.Seek(0, SeekOrigin.Begin);
            // The stream is rewound to offset 0, not to its earlier position, so callers should
            // pass it positioned at its start.
            return result;
        }

        /// <summary>
        /// Builds the base UTC offset as text, such as "+05:30" or "-05:00", and returns the Olson
        /// name of the first TZMap.WindowsIanaMap entry with the same UtcOffset, or "Etc/GMT" when
        /// none matches. BaseUtcOffset leaves out daylight saving time.
        /// </summary>
        public static string GetCurrentCLDRTimeZone()
        {
            map matched = null;
            TimeSpan baseUtcOffset = TimeZoneInfo.Local.BaseUtcOffset;
            var offset = "";

            // A zero offset gets no sign at all, so it is matched as "00:00".
            if (baseUtcOffset.TotalHours > 0) offset += "+";
            else if (baseUtcOffset.TotalHours < 0) offset += "-";

            // The custom "hh" format writes the hours without a sign, so the sign has to be added
            // separately above.
            offset += baseUtcOffset.ToString("hh\\:mm");

            matched = TZMap.WindowsIanaMap.Where(a => a.UtcOffset == offset).FirstOrDefault();
            if (matched == null)
            {
                return "Etc/GMT";
            }

            return matched.Olson;
        }

        /// <summary>
        /// Recursively follows VisualTreeHelper parents and returns the topmost element, the one
        /// whose parent is null.
        /// </summary>
        public static UIElement GetUIElementParentRoot(UIElement current)
        {
            var parent = Windows.UI.Xaml.Media.VisualTreeHelper.GetParent(current);

            if (parent == null)
                return current;

            return GetUIElementParentRoot(parent as UIElement);
        }

        /// <summary>
        /// When the window content is a ContentControl, such as a Frame, reads and writes go to its
        /// inner Content instead of replacing the control itself. The setter swallows any
        /// exception.
        /// </summary>
        public static UIElement CurrentContent
        {
            get
            {
                if (Window.Current.Content is ContentControl)
                    return (Window.Current.Content as ContentControl).Content as UIElement;

                return Window.Current.Content;
            }
            set
            {
                try
                {
                    if (Window.Current.Content is ContentControl)
                        (Window.Current.Content as ContentControl).Content = value;
                    else
                        Window.Current.Content = value;
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <returns>"10.0" --> approximately Windows 10. "6.3" --> Windows 8.1, "6.2" --> Windows 8, "6.1"--> Windows 7</returns>
        public static async Task<string> GetWindowsVersionAsync()
        {
            // First, get the version from devices. This isn't 100% accurate.
            var devices = await PnpObject.FindAllAsync(PnpObjectType.Device,
                new[] { DeviceDriverVersionKey, DeviceDriverProviderKey },
                RootContainerQuery);

            // Look for only versions by Microsoft
            var versions = devices.Select(d => new
                {
                    Provider = GetValueOrDefault(d.Properties, DeviceDriverProviderKey) as string,
                    Version = GetValueOrDefault(d.Properties, DeviceDriverVersionKey) as string
                }).Where(d => d.Provider == "Microsoft" && d.Version != null).ToList();

            // Groups versions by their first two parts. Example: "10.0.19041.1" has its first
            // period at 2 and its second at 4, so Substring(0, 4) gives "10.0". A version with
            // fewer than two periods makes Substring throw. The group with the most devices is
            // ranked first.
            var versionsSummed = versions
                .GroupBy(d => d.Version.Substring(0, d.Version.IndexOf('.', d.Version.IndexOf('.') + 1)))
                .OrderByDescending(d => d.Count()).ToList();

            // With no matching devices the result is an empty string; if two groups tie, the one
            // seen first wins, because OrderByDescending keeps the original order for equal
            // counts.
            return versionsSummed.Count > 0 ? versionsSummed[0].Key : "";
        }

        #region Dictionary Dependency Properties

        /// <summary>
        /// A missing key gives default(TValue), so an absent PnP property turns into null in the
        /// query above.
        /// </summary>
        private static TValue GetValueOrDefault<TKey, TValue>(
            IReadOnlyDictionary<TKey, TValue> dictionary,
            TKey key)
        {
            TValue result;
            return (dictionary.TryGetValue(key, out result) ? result : default(TValue));
        }

        #endregion

        /// <summary>
        /// Invalid base64 text throws FormatException from Convert.FromBase64String before any
        /// stream is created.
        /// </summary>
        public static BitmapImage LoadImageFromBase64(string base64String)
        {
            // Convert from base64 to byte[]
            var buffer = Convert.FromBase64String(base64String);

            // Attaches the bitmap to our actual image control
            using (var ms = new InMemoryRandomAccessStream())
            {
                // The write operation is waited for before the stream is read back.
                ms.WriteAsync(buffer.AsBuffer()).GetAwaiter().GetResult();
                // Rewinds after the write so SetSource decodes from the first byte.
                ms.Seek(0);

                BitmapImage imgSrc = new BitmapImage();
                imgSrc.SetSource(ms);
                return imgSrc;
            }
        }

        /// <summary>
        /// Allocates the combined length once, then copies each array at a running offset. Example:
        /// [1,2] and [3] give [1,2,3]. A null inner array throws.
        /// </summary>
        public static byte[] CombineByteArrays(params byte[][] arrays)
        {
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays) {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }

        /// <summary>
        /// Turns values into forms that serialize as plain JSON. A DateTime becomes a FILETIME
        /// long, counting 100-nanosecond ticks since 1601. Any time earlier than
        /// DateTime.FromFileTime(0) becomes 0L, because ToFileTime cannot represent it.
        /// </summary>
        public static object ToPrimitiveType(this object source)
        {
            // Converts a time stamp into an Int
            if (source.GetType() == typeof(DateTime))
            {
                var timestamp = (DateTime)source;

                if (timestamp < DateTime.FromFileTime(0))
                {
                    return 0L;
                }
                else
                {
                    return timestamp.ToFileTime();
                }
            }

            if (source.GetType().GetTypeInfo().IsEnum)
            {
                // Unboxing to int only works for enums whose underlying type is int; an enum over
                // another integer type throws InvalidCastException.
                return (int)source;
            }

            if (source.GetType() == typeof(string))
            {
                // Making a new string will auto setup a string JSON instead of an array.
                return new String(((string)source).ToCharArray());
            }

            // Every other type is returned as it is. A null source throws at the first GetType
            // call.
            return source;
        }

        /// <summary>
        /// Null on either side gives false, even when both are null. Two empty arrays, or the same
        /// reference twice, give true without comparing elements.
        /// </summary>
        public static bool ByteArraysEquals(byte[] arr1, byte[] arr2)
        {
            if (arr1 == null || arr2 == null) return false;
            if (arr1.Length == 0 && arr2.Length == 0) return true;
            if (arr1 == arr2) return true;

            return arr1.SequenceEqual(arr2);
        }

        /// <summary>
        /// Succeeds only when the environment's OS version starts with "10" and storeUri matches
        /// the store-page pattern; productID stays null otherwise.
        /// </summary>
        public static bool GetWindowsProductID(string ns, Uri storeUri, out string productID)
        {
            productID = null;

            // Only applicable for Windows 10
            if (!InstanceManager.Environment[ns].DeviceInfo.OsVersion.StartsWith("10"))
            {
                return false;
            }

            if (storeUri == null)
            {
                return false;
            }

            const string regex = @"^https?://www\.microsoft\.com/.*store/(?=apps|games).*\/(\w+)\??.*";
            // The pattern is anchored with ^ and runs without Multiline, so it can match at most
            // once and Count == 1 just means it matched. Group 1 is the word characters after the
            // last '/', because the greedy .* backs off to the final slash: a path ending
            // ".../store/apps/name/ABC123?x=1" yields "ABC123".
            MatchCollection matches = Regex.Matches(storeUri.AbsoluteUri, regex);

            // If there was only one match, we have our result.
            if (matches.Count == 1)
            {
                productID = matches[0].Groups[1].Value;
                return true;
            }

            // Didn't match
            return false;
        }

        /// <summary>
        /// Splits JsCommand string to key and values 
        /// </summary>
        /// <param name="jsCommand">JsCommand srting</param>
        /// <returns>Dictionary of key and corresponding values</returns>
        public static Dictionary<string, string> SplitJSCommandToDictionary(string jsCommand)
        {
            var queryParameters = new Dictionary<string, string>();

            if (jsCommand == string.Empty)
                return queryParameters;

            // Every '?' is removed, not just a leading one. Pieces without exactly one '=' are
            // skipped, keys are lower-cased, and a repeated key keeps its last value.
            jsCommand = jsCommand.Replace("?", "");

            // Example: "?A=1&b=2&c&d=1=2" gives {"a":"1","b":"2"}. Values are not URL-decoded.
            string[] urlSplit = jsCommand.Split('&');

            foreach (string piece in urlSplit)
            {
                string[] partSplit = piece.Split('=');
                if (partSplit.Length == 2)
                {
                    queryParameters[partSplit[0].ToLower()] = partSplit[1];
                }
            }

            return queryParameters;
        }

        /// <summary>
        /// Returns an MD5 hex name, so the result always contains only hex digits. The cleanup
        /// before hashing only decides which inputs collide; for example "a/b" and "a_b" both
        /// become "a_b" and give the same hash.
        /// </summary>
        public static string ConvertToValidFolderName(string folderNameCandidate)
        {
            var invalids = Path.GetInvalidFileNameChars();
            return GetStringMD5(
                String.Join("_", folderNameCandidate.Split(invalids, StringSplitOptions.RemoveEmptyEntries))
                    .TrimEnd('.'));
        }
        #region Create Ad Reports

        /// <summary>
        /// age and gender are ignored; the call just forwards to the two-argument overload.
        /// </summary>
        [System.Obsolete]
        public static Dictionary<string, string> CreateAdReportData(AdSession session, string ns, int age, Gender gender)
        {
            return CreateAdReportData(session, ns);
        }

        /// <summary>
        /// Builds the early-reward parameters from the environment's device id and device info plus
        /// the session's placement, start time and the app_id inside AdData. Invalid AdData JSON or
        /// a missing app_id throws. The user field is added only for incentivized sessions that
        /// have a user set; otherwise only a warning is logged.
        /// </summary>
        public static Dictionary<string, string> CreateAdEarlyRewardData(IDiagnosticLog Log, AdSession session, string ns)
        {
            var result = new Dictionary<string, string>();

            result.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
            result.Merge(InstanceManager.Environment[ns].DeviceInfo.AsUrlPost());
            result.Add("request[placement_reference_id]", session.Placement);
            result.Add("request[adStartTime]", ConvertToTimestamp(session.StartTime).ToString());

            var adMarkup = JsonValue.Parse(session.AdData).GetObject();

            result.Add("request[app_id]", adMarkup.GetNamedString("app_id"));

            if (session.Incentivized && !String.IsNullOrEmpty(session.User))
            {
                result.Add("request[user]", session.User);
            }
            else
            {

                Log.Warn("Sending Early Reward without User Data!");
            }

            return result;
        }

        /// <summary>
        /// Builds the flat report parameter set for a finished AdSession. DictionaryToJson can turn
        /// these bracket keys into nested JSON, and the integer indices make nested arrays. AdData
        /// must parse as a JSON object that holds "campaign" and "app_id", or this throws. Later
        /// Add calls throw if an earlier merge already put in the same key.
        /// </summary>
        public static Dictionary<string, string> CreateAdReportData(AdSession session, string ns)
        {
            var result = new Dictionary<string, string>();

            result.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
            result.Merge(InstanceManager.Environment[ns].DeviceInfo.AsUrlPost());
            result.Merge(InstanceManager.Environment[ns].GDPRManager.AsUrlPost());
            result.Add("request[placement_reference_id]", session.Placement);
            result.Add("request[adType]", session.AdType);
            result.Add("request[ttDownload]", Math.Round(session.ReadyIn.TotalMilliseconds).ToString());
            result.Add("request[adStartTime]", ConvertToTimestamp(session.StartTime).ToString());
            // Negative durations are clamped to 0. Example: a start of 10:00:00.000 and an end of
            // 10:00:12.345 give "12345".
            result.Add("request[adDuration]",
                Math.Round(Math.Max(0, (session.EndTime - session.StartTime).TotalMilliseconds)).ToString());
            // Incentivized is sent as "1" or "0".
            result.Add("request[incentivized]", (session.Incentivized ? 1 : 0).ToString());

            var adMarkup = JsonValue.Parse(session.AdData).GetObject();

            result.Add("request[campaign]", adMarkup.GetNamedString("campaign"));

            string url;
            // url is optional and added only when present and convertible to string.
            if (MiscUtils.TryGetNamedValue(adMarkup, "url", out url))
            {
                result.Add("request[url]", url);
            }

            result.Add("request[app_id]", adMarkup.GetNamedString("app_id"));

            // reportedEvents is one counter shared by user actions, errors and clicks, so
            // MaxEventsInReportAd caps their combined total. For example, with a cap of 5 and 4
            // user actions, only 1 error and no clicks are reported.
            var reportedEvents = 0;

            var maxTotal = InstanceManager.Environment[ns].MaxEventsInReportAd;

            // Plays are reported in order and stop as soon as the shared event cap is reached,
            // even if more plays remain.
            for (int i = 0; (i < session.PlaysDuration.Count) && (reportedEvents < maxTotal); i++)
            {
                // DateTime must be converted to timestamp
                if (i < session.PlaysStart.Count)
                {
                    // Play timing fields are written only for these two ad types, and videoLength
                    // carries the whole ad's duration on every play.
                    if (session.AdType == "zenteza_local" || session.AdType == "zenteza_streaming")
                    {
                        result.Add(string.Format("request[plays][{0}][startTime]", i), ConvertToTimestamp(session.PlaysStart[i]).ToString());
                        result.Add(string.Format("request[plays][{0}][videoLength]", i), ((int)Math.Max(0, session.AdDuration.TotalMilliseconds)).ToString());

                        result.Add(string.Format("request[plays][{0}][videoViewed]", i),
                            ((int)Math.Max(0, session.PlaysDuration[i].TotalMilliseconds)).ToString());
                    }

                    if (session.UserActions.ContainsKey(i))
                    {
                        // Each UserActions[i] item pairs a DateTime key with an (action, value)
                        // pair. Incrementing reportedEvents in the loop header counts every action
                        // written.
                        for (int j = 0; (j < session.UserActions[i].Count) && (reportedEvents < maxTotal); ++reportedEvents, j++)
                        {
                            result.Add(
                                string.Format("request[plays][{0}][userActions][{1}][action]", i, j),
                                session.UserActions[i].ElementAt(j).Value.Key
                            );

                            // The s(...) key form tells DictionaryToJson to keep the value as a
                            // string even when it looks like a number or boolean; empty values are
                            // left out.
                            if (session.UserActions[i].ElementAt(j).Value.Value != string.Empty)
                            {
                                result.Add(
                                    string.Format("request[plays][{0}][userActions][{1}][s(value)]", i, j),
                                    session.UserActions[i].ElementAt(j).Value.Value
                                );
                            }

                            // ConvertToTimestamp produces whole seconds; the field takes
                            // milliseconds.
                            result.Add(
                                string.Format("request[plays][{0}][userActions][{1}][timestamp_millis]", i, j),
                                (ConvertToTimestamp(session.UserActions[i].ElementAt(j).Key) * 1000).ToString()
                            );
                        }
                    }
                }
            }

            if (session.ErrorList.Count > 0)
            {
                // Errors are numbered from 0 on their own, but they draw on the same remaining
                // event budget left by user actions.
                for (int i = 0; (i < session.ErrorList.Count) && (reportedEvents < maxTotal); ++reportedEvents, i++)
                {
                    result.Add(string.Format("request[errors][{0}]", i), session.ErrorList[i]);
                }
            }

            // Clicks are counted last, so they get whatever budget remains after user actions and
            // errors.
            for (int i = 0; (i < session.Clicks.Count) && (reportedEvents < maxTotal); ++reportedEvents, i++)
            {
                result.Add(string.Format("request[clickedThrough][{0}]", i), session.Clicks[i]);
            }

            string templateID = string.Empty;
            // templateId and ad_token are optional; a missing or non-string value simply leaves
            // the field out.
            if (TryGetNamedValue(adMarkup, "templateId", out templateID, string.Empty))
            {
                result.Add("request[templateId]", templateID);
            }

            string adToken = string.Empty;
            if (TryGetNamedValue(adMarkup, "ad_token", out adToken, string.Empty))
            {
                result.Add("request[ad_token]", adToken);
            }

            // Same user rule as the early-reward data: only an incentivized session with a user
            // set sends it.
            if (session.Incentivized && !String.IsNullOrEmpty(session.User))
            {
                result.Add("request[user]", session.User);
            }

            return result;
        }

        #endregion

        // Wrapper to WaitAsync in SemaphoreSlim to guarantee exclusive execution.
        public static async Task ExclusiveExecutionGuard(SemaphoreSlim mutex, Action action)
        {
            // Waits without limit for the semaphore and always releases it in finally. The outer
            // catch swallows every exception, including one thrown by action, so the caller never
            // sees a failure.
            try
            {
                // ConfigureAwait(false) means action may run on a thread-pool thread, so an action
                // that touches UI objects has to dispatch itself.
                await mutex.WaitAsync().ConfigureAwait(false);

                try
                {
                    action();
                }
                finally
                {
                    mutex.Release();
                }
            }
            catch { }
        }

        // Wrapper to WaitAsync in SemaphoreSlim to guarantee exclusive execution and return
        // the result of the guarded Task.
        public static async Task<T> ExclusiveTaskExecutionGuard<T>(SemaphoreSlim mutex, Func<Task<T>> action)
        {
            // Returns default(T) when action throws, so callers cannot tell a failure from a real
            // default result.
            try
            {
                await mutex.WaitAsync().ConfigureAwait(false);
                T result = default(T);

                try
                {
                    // The semaphore is held for the whole awaited action, not just its synchronous
                    // start, so a second caller waits until the first task finishes.
                    result = await action();
                }
                finally
                {
                    mutex.Release();
                }
                return result;
            }
            catch { }

            return default(T);
        }

        // TryExclusiveExecutionOrGiveUp and TryExclusiveTaskExecutionOrGiveUp take the SemaphoreSlim
        // and give up if the execution is locked
        public static async Task TryExclusiveExecutionOrGiveUp(SemaphoreSlim mutex, Action action)
        {
            try
            {
                // WaitAsync(0) returns false at once when another holder has the semaphore; the
                // action is then skipped and nothing is reported.
                var needExecute = await mutex.WaitAsync(0);

                if (needExecute)
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        mutex.Release();
                    }
                }
            }
            catch { }
        }

        public static async Task<T> TryExclusiveTaskExecutionOrGiveUp<T>(SemaphoreSlim mutex, Func<Task<T>> action)
        {
            try
            {
                // When the semaphore is busy, default(T) is returned just as if the action had run
                // and produced it.
                var needExecute = await mutex.WaitAsync(0);

                T result = default(T);

                if (needExecute)
                {
                    try
                    {
                        result = await action();
                    }
                    finally
                    {
                        mutex.Release();
                    }
                }

                return result;
            }
            catch { }

            return default(T);
        }

        /// <summary>
        /// True when the Uri constructor accepts the string as an absolute URI. A relative string
        /// such as "abc" or a null throws inside the try, so either gives false; a Windows path
        /// such as "C:\x" is accepted as a file URI.
        /// </summary>
        public static bool isValidUrl(string urlStr)
        {
            Uri uriResult;

            try
            {
                uriResult = new Uri(urlStr);
                return true;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        /// Reads the shell's System.FreeSpace property of the folder's volume; the unboxing cast
        /// requires that the property is present as a ulong.
        /// </summary>
        public static async Task<ulong> GetFreeSpace(StorageFolder folder)
        {
            var retrieveProperties = new String[] { "System.FreeSpace" };
            var dictionary = await folder.Properties.RetrievePropertiesAsync(retrieveProperties);
            return (ulong)dictionary["System.FreeSpace"];
        }

        public static string GetBatteryState()
        {
            return "";
        }

        public static string IsBatterySaverEnabled()
        {
            String isSaverEnabled = "";

            if (isSaverEnabled.Equals("on"))
            {
                isSaverEnabled = "1";
            }
            else
            {
                isSaverEnabled = "0";
            }

            return isSaverEnabled;
        }

        public static string GetBatteryLevel()
        {
            return "";
        }

        /// <summary>
        /// Returns the numeric "sleep" member of the response JSON, or 0 when the text does not
        /// parse or has no such member. Example: {"sleep":30} gives 30. A non-object root or a
        /// non-numeric sleep throws inside the try, so it is logged and 0 is returned.
        /// </summary>
        public static double GetSleepError(String adsStr, IDiagnosticLog log = null)
        {
            double sleepError = 0;
            try
            {
				JsonValue root;
				if (!JsonValue.TryParse(adsStr, out root))
				{
					return sleepError;
				}

                var jsonObject = root.GetObject();
                if (jsonObject == null)
                {
                    return sleepError;
                }

                if (jsonObject.Keys.Contains("sleep"))
                {
                    return jsonObject["sleep"].GetNumber();
                }

                return sleepError;
            }
            catch (Exception e)
            {
                if (log != null)
					log.Error(e.ToString());

                return sleepError;
            }
        }

		/// <summary>
		/// Maps placement_reference_id to that entry's ad_markup object. The response holds either
		/// an "ads" array or a single "ad" object, and the array is tried first. Example:
		/// {"ads":[{"placement_reference_id":"P1","ad_markup":{...}}]} gives {"P1": markup}. Text
		/// that does not parse, or holds neither member, returns null.
		/// </summary>
		public static Dictionary<String, JsonObject> GetAds(String adsStr)
        {
            JsonObject onlyAd = null;
            Dictionary<String, JsonObject> result = null;
            JsonValue root;

            if (!JsonValue.TryParse(adsStr, out root))
            {
                return result;
            }
            if (root == null)
            {
                return result;
            }
            var jsonObject = root.GetObject();

            if (jsonObject == null)
            {
                return result;
            }

            var jsonArray = jsonObject.GetNamedArray("ads", null);

            if (jsonArray == null)
            {
                // The single-ad form is used only when no "ads" member is found; its
                // placement_reference_id and ad_markup are required and throw when missing.
                onlyAd = jsonObject.GetNamedObject("ad", null);

                if (onlyAd == null)
                {
                    return result;
                }

                result = new Dictionary<String, JsonObject>();

                String pid = onlyAd.GetNamedString("placement_reference_id");
                onlyAd = onlyAd.GetNamedObject("ad_markup");
                result.Add(pid, onlyAd);
            }
            else
            {
                result = new Dictionary<String, JsonObject>();

                uint len = (uint)jsonArray.Count;

                for (uint idx = 0; idx < len; idx++)
                {
                    onlyAd = jsonArray.GetObjectAt(idx);
                    String pid = onlyAd.GetNamedString("placement_reference_id");
                    onlyAd = onlyAd.GetNamedObject("ad_markup");
                    // Placement ids must be unique within the array, because Dictionary.Add throws
                    // on a repeated id.
                    result.Add(pid, onlyAd);
                }
            }

            return result;
        }

        /// <summary>
        /// Serializes the placements as one JSON array string, so ["A","B"] becomes the text
        /// ["A","B"] under request[placements]. DictionaryToJson later turns that text back into a
        /// real JSON array, because the value contains '[' and parses as an array.
        /// </summary>
        public static Dictionary<String, String> AddRequestPlacements(String[] placements)
        {
            var result = new Dictionary<String, String>();

            var placementsArray = new JsonArray();
            foreach (var placement in placements)
            {
                placementsArray.Add(JsonValue.CreateStringValue(placement));
            }
            result.Add("request[placements]", placementsArray.Stringify());
            return result;
        }

        public static Dictionary<String, String> AddRequestPlacement(String placementId)
        {
            return AddRequestPlacements(new string[] { placementId });
        }

        /// <summary>
        /// The "[]" text also becomes an empty JSON array when the dictionary passes through
        /// DictionaryToJson.
        /// </summary>
        public static Dictionary<String, String> AddSystemCache()
        {
            var result = new Dictionary<String, String>();
            result.Add("system[cache]", "[]");
            return result;
        }

        /// <summary>
        /// Combines invalid file-name and invalid path characters into one string; r escapes it and
        /// wraps it in a character class that matches any one of them.
        /// </summary>
        static string regexSearch = new string(System.IO.Path.GetInvalidFileNameChars()) +
                                new string(System.IO.Path.GetInvalidPathChars());
        static Regex r = new Regex(string.Format("[{0}]", Regex.Escape(regexSearch)));

        /// <summary>
        /// Each matching character is replaced by one underscore. Example: "a:b?c" gives "a_b_c".
        /// </summary>
        public static string FixBadFilenameChars(string fileName)
        {
            fileName = r.Replace(fileName, "_");
            return fileName;
        }

        /// <summary>
        /// Trims each id, drops blanks and removes duplicates, keeping first-seen order. Example:
        /// [" A","A ","","B"] gives ["A","B"]. A null array gives an empty array.
        /// </summary>
        internal static string[] CleanUpPlacementsArray(params string[] placements)
        {
            if (placements == null)
            {
                return new string[0];
            }

            return placements
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct().ToArray();
        }

        /// <summary>
        /// Checks every placement's request group and, for each one with active requests, cancels
        /// that group and resets the placement's ad sleep through sdk. Returns the number of
        /// placements that had active requests, not the number of requests cancelled.
        /// </summary>
        public static async Task<int> ClearCachedRequestAds(String nameSpace, ZentezaAd sdk, NetworkManager netManager, List<String> placements)
        {
            var count = 0;
            foreach (var placementId in placements)
            {
                var requestNamespace = GetAdRequestNamespace(nameSpace, placementId);
                var matchedItems = await netManager.FindActiveRequestsByCidsAsync(requestNamespace);

                if (matchedItems.Count > 0)
                {
                    count++;
                    await netManager.CancelNewRequestByGroup(requestNamespace, DateTime.Now);
                    sdk.ResetAdSleep(placementId);
                }
            }
            return count;
        }

        /// <summary>
        /// Example: namespace "ns" and placement "P1" give "ns_P1_ad_request";
        /// ClearCachedRequestAds finds and cancels request groups by this name.
        /// </summary>
        static string GetAdRequestNamespace(String nameSpace, String placement)
        {
            return String.Format("{0}_{1}_ad_request", nameSpace, placement);
        }

        /// <summary>
        /// Prefers the configured ad container; otherwise uses the publisher view if it is a
        /// FrameworkElement, or null if it isn't.
        /// </summary>
        public static FrameworkElement FindDialogParent(IAdViewPlay player)
        {
            FrameworkElement parentElement = player.AdContext.AdConfig.AdContainer;
            if (parentElement == null)
                parentElement = player.AdContext.PublisherView as FrameworkElement;
            return parentElement;
        }

        /// <summary>
        /// Looks up the controller stored under WebViewController.WebViewControllerTag and returns
        /// its webView. Any failure in the cast or lookup is logged and gives null, like a
        /// controller of another type.
        /// </summary>
        public static FrameworkElement FindWebView(AdContext adContext, IDiagnosticLog log = null)
        {
            try
            {
                var ctrl = ((AdViewContainer)adContext.APIMediator.SDKInterface).viewControllers[WebViewController.WebViewControllerTag];

                if (ctrl is WebViewController)
                {
                    return ((WebViewController)ctrl).webView;
                }

                return null;
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.Error(e.ToString());
                }

                return null;
            }
        }

        /// <summary>
        /// Only the first inner exception of the AggregateException is classified. Marking it
        /// observed stops the runtime from treating it as unobserved; publisher exceptions are only
        /// logged. A null InnerException makes IsAnSDKException's catch return true, so the
        /// exception is observed.
        /// </summary>
        public static void TaskScheduler_UnobservedTaskException(IDiagnosticLog log, object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                var innerException = e.Exception.InnerException;

                if (IsAnSDKException(log, innerException))
                {
                    e.SetObserved();
                    log.Error("Unobserved Task Exception was an SDK Exception, observing exception...", innerException);
                }
                else
                {
                    log.Error("Unobserved Task Exception was a Publisher Exception, ignoring...", innerException);
                }
            }
            catch { }
        }

        /// <summary>
        /// Setting Handled keeps a toolkit exception from ending the app; exceptions from the host
        /// app are logged and left unhandled.
        /// </summary>
        internal static void Global_UnhandledException(IDiagnosticLog log, object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            try
            {
                var exception = e.Exception;

                if (IsAnSDKException(log, exception))
                {
                    e.Handled = true;
                    log.Error("Unhandled Exception was an SDK Exception, handling...", exception);
                }
                else
                {
                    log.Error("Unhandled Exception was a Publisher Exception, ignoring...", exception);
                }
            }
            catch { }
        }

        static bool IsAnSDKException(IDiagnosticLog log, Exception exception)
        {
            try
            {
                // Classifies an exception as the toolkit's own when its Source is exactly
                // "DraleRel" or its stack trace mentions that name; any other exception counts as
                // the host app's and is left for the app to deal with.
                return ("DraleRel".Equals(exception.Source) ||
                    (!String.IsNullOrWhiteSpace(exception.StackTrace) && exception.StackTrace.Contains("DraleRel")));
            }
            catch (Exception ex)
            {
                log.Error("Couldn't determine if exception was an SDK Exception", ex);
                // When the check itself fails, the exception is treated as the toolkit's own, so
                // the handlers above handle it or mark it observed.
                return true;
            }
        }

        internal static string UriCombine(string endPoint, string path, IDiagnosticLog log)
        {
            try
            {
                endPoint = FixupPath(endPoint);
                path = FixupPath(path);

                if (String.IsNullOrWhiteSpace(endPoint))
                {
                    return path;
                }
                if (String.IsNullOrWhiteSpace(path))
                {
                    return endPoint;
                }

                // TrimEnd and TrimStart remove every repeated slash on the joining side, so "a//"
                // and "//b" still give "a/b".
                endPoint = endPoint.TrimEnd('/');
                path = path.TrimStart('/');

                return String.Format("{0}/{1}", endPoint, path);
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.Error(String.Format("UriCombine {0}", e.ToString()));
                }
            }
            // Reached only after an exception; it joins whatever the two values were when the
            // failure happened, with no slash trimming.
            return String.Format("{0}/{1}", endPoint, path);
        }

        /// <summary>
        /// Null or whitespace becomes string.Empty; otherwise the text is trimmed and backslashes
        /// become forward slashes.
        /// </summary>
        private static string FixupPath(string input)
        {
            if (String.IsNullOrWhiteSpace(input))
            {
                return String.Empty;
            }

            input = input.Trim();
            input = input.Replace(@"\", "/");

            return input;
        }

        #region Private Data and Methods

        private static int ZIP_LEAD_BYTES = 0x04034b50;

        private static ushort GZIP_LEAD_BYTES = 0x8b1f;

        /// <summary>
        /// Cache for GetSDKVersion; it stays null until the first successful call and is written
        /// only while s_lock is held.
        /// </summary>
        private static string s_version = null;
        private static object s_lock = new object();

        #endregion
    }
}
