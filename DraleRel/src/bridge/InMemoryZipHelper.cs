using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DraleRel.bridge
{
    /// <summary>
    /// Holds the entries of a zip file in memory so the web view's resolver can serve them by path.
    /// </summary>
    class InMemoryZipHelper : IDisposable
    {
        private StorageFile zipFile;
        private Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public InMemoryZipHelper(StorageFile zipFile)
        {
            this.zipFile = zipFile;
        }

        /// <summary>
        /// Reads every file entry of the zip; its path inside the zip becomes the key.
        /// </summary>
        public async Task Load()
        {
            using (Stream stream = await zipFile.OpenStreamForReadAsync())
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Folder entries have no name and no content.
                    if (entry.Name.Length == 0)
                    {
                        continue;
                    }
                    using (Stream entryStream = entry.Open())
                    using (MemoryStream content = new MemoryStream())
                    {
                        await entryStream.CopyToAsync(content);
                        entries[entry.FullName.Replace('\\', '/')] = content.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Takes the path as a URI gives it ("/css/a%20b.css") and returns the entry's bytes as a
        /// stream at position 0; a path the zip does not hold throws FileNotFoundException.
        /// </summary>
        public async Task<IInputStream> getFileAsync(string path)
        {
            string name = Uri.UnescapeDataString(path).TrimStart('/');
            byte[] content;
            if (!entries.TryGetValue(name, out content))
            {
                throw new FileNotFoundException("No such entry in the zip", name);
            }

            InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(content.AsBuffer());
            return stream.GetInputStreamAt(0);
        }

        public void Dispose()
        {
            entries.Clear();
            zipFile = null;
        }
    }
}
