// Stand-in for the Windows Runtime stream interop extensions: storage files and streams handed out as System.IO streams.
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        /// <summary>Opens at position 0 without truncating, creating the file if it is gone.</summary>
        public static Task<Stream> OpenStreamForWriteAsync(this IStorageFile windowsRuntimeFile)
        {
            string path = windowsRuntimeFile.Path;
            return Task.Run(() => (Stream)new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
        }

        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile)
        {
            string path = windowsRuntimeFile.Path;
            return Task.Run(() => StorageFile.OpenRead(path));
        }
    }

    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>The stream underneath: it shares the position, and disposing it closes the Windows Runtime stream.</summary>
        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream)
        {
            return ((IStreamBacked)windowsRuntimeStream).Stream;
        }

        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            return ((IStreamBacked)windowsRuntimeStream).Stream;
        }
    }
}
