// Stand-in for Windows.Storage.FileProperties: file size and date from System.IO, free space from DriveInfo.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size, DateTimeOffset dateModified)
        {
            Size = size;
            DateModified = dateModified;
        }

        public ulong Size { get; }
        public DateTimeOffset DateModified { get; }
    }

    public sealed class StorageItemContentProperties
    {
        private readonly string m_path;

        internal StorageItemContentProperties(string path)
        {
            m_path = path;
        }

        /// <summary>Answers "System.FreeSpace" (ulong bytes free to this user on the folder's drive); other names are left out.</summary>
        public IAsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> propertiesToRetrieve)
        {
            return StorageTask.Run<IDictionary<string, object>>(() =>
            {
                var result = new Dictionary<string, object>();
                foreach (string name in propertiesToRetrieve)
                {
                    if (name == "System.FreeSpace")
                        result[name] = (ulong)new DriveInfo(m_path).AvailableFreeSpace;
                }
                return result;
            }).AsAsyncOperation();
        }
    }
}
