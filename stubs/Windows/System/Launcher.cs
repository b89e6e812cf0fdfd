// Stand-in for Windows.System.Launcher: nothing is opened; each URI is recorded for the host to read.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System
{
    public static class Launcher
    {
        private static readonly List<Uri> launched = new List<Uri>();

        /// <summary>
        /// Stand-in: every URI passed to LaunchUriAsync, oldest first.
        /// </summary>
        public static IReadOnlyList<Uri> LaunchedUris
        {
            get
            {
                lock (launched)
                {
                    return launched.ToArray();
                }
            }
        }

        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            lock (launched)
            {
                launched.Add(uri);
            }
            return Task.FromResult(true).AsAsyncOperation();
        }
    }
}
