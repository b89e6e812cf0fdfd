// Stand-in for Windows.Storage files and folders: System.IO on this machine; a missing item throws FileNotFoundException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }

    public enum FileAccessMode { Read = 0, ReadWrite = 1 }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        IAsyncAction DeleteAsync();
    }

    public interface IStorageFile : IStorageItem
    {
    }

    /// <summary>Runs storage work off the caller's thread; a missing folder on the way reads as FileNotFoundException.</summary>
    internal static class StorageTask
    {
        internal static Task<T> Run<T>(Func<T> work)
        {
            return Task.Run(() =>
            {
                try
                {
                    return work();
                }
                catch (DirectoryNotFoundException e)
                {
                    throw new FileNotFoundException(e.Message, e);
                }
            });
        }

        internal static IAsyncAction Run(Action work)
        {
            return Run(() => { work(); return true; }).AsAsyncAction();
        }

        internal static FileNotFoundException NotFound(string path)
        {
            return new FileNotFoundException("The system cannot find the file specified: " + path, path);
        }
    }

    public sealed class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Name { get { return IOPath.GetFileName(Path); } }
        public string Path { get; }
        public StorageItemContentProperties Properties { get { return new StorageItemContentProperties(Path); } }

        private string Child(string name)
        {
            return IOPath.Combine(Path, name);
        }

        private static void CheckOption(CreationCollisionOption option, string path)
        {
            if (option == CreationCollisionOption.FailIfExists)
                throw new IOException("Cannot create a file when that file already exists: " + path);
            // The real GenerateUniqueName adds a number to the name when the item already exists,
            // whereas here it throws, and only once the name is taken.
            if (option == CreationCollisionOption.GenerateUniqueName)
                throw new NotSupportedException("GenerateUniqueName is not supported by this stand-in");
        }

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName)
        {
            return CreateFolderAsync(desiredName, CreationCollisionOption.FailIfExists);
        }

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            string path = Child(desiredName);
            return StorageTask.Run(() =>
            {
                if (Directory.Exists(path) && options != CreationCollisionOption.OpenIfExists)
                {
                    CheckOption(options, path);
                    Directory.Delete(path, true);
                }
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            }).AsAsyncOperation();
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            string path = Child(desiredName);
            return StorageTask.Run(() =>
            {
                bool exists = File.Exists(path);
                if (exists && options != CreationCollisionOption.OpenIfExists)
                    CheckOption(options, path);
                if (!exists || options == CreationCollisionOption.ReplaceExisting)
                    File.Create(path).Dispose();
                return new StorageFile(path);
            }).AsAsyncOperation();
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            string path = Child(name);
            return StorageTask.Run(() => File.Exists(path) ? new StorageFile(path) : throw StorageTask.NotFound(path)).AsAsyncOperation();
        }

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name)
        {
            string path = Child(name);
            return StorageTask.Run(() => Directory.Exists(path) ? new StorageFolder(path) : throw StorageTask.NotFound(path)).AsAsyncOperation();
        }

        public IAsyncOperation<IStorageItem> GetItemAsync(string name)
        {
            string path = Child(name);
            return StorageTask.Run<IStorageItem>(() =>
            {
                if (Directory.Exists(path))
                    return new StorageFolder(path);
                return File.Exists(path) ? new StorageFile(path) : throw StorageTask.NotFound(path);
            }).AsAsyncOperation();
        }

        public IAsyncOperation<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            return StorageTask.Run<IReadOnlyList<StorageFolder>>(() =>
                Directory.GetDirectories(Path).OrderBy(p => p, StringComparer.Ordinal).Select(p => new StorageFolder(p)).ToList()).AsAsyncOperation();
        }

        /// <summary>Folders first, then files, each by name.</summary>
        public IAsyncOperation<IReadOnlyList<IStorageItem>> GetItemsAsync()
        {
            return StorageTask.Run<IReadOnlyList<IStorageItem>>(() =>
                Directory.GetDirectories(Path).OrderBy(p => p, StringComparer.Ordinal).Select(p => (IStorageItem)new StorageFolder(p))
                    .Concat(Directory.GetFiles(Path).OrderBy(p => p, StringComparer.Ordinal).Select(p => new StorageFile(p))).ToList()).AsAsyncOperation();
        }

        /// <summary>Deletes the folder with everything in it.</summary>
        public IAsyncAction DeleteAsync()
        {
            return StorageTask.Run(() =>
            {
                if (!Directory.Exists(Path))
                    throw StorageTask.NotFound(Path);
                Directory.Delete(Path, true);
            });
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Name { get { return IOPath.GetFileName(Path); } }
        public string Path { get; }

        /// <summary>Maps ms-appdata:///local/a/b to &lt;local folder&gt;/a/b; other URIs throw ArgumentException.</summary>
        public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            string local = ApplicationData.Current.LocalFolder.Path;
            return StorageTask.Run(() =>
            {
                string path = Uri.UnescapeDataString(uri.AbsolutePath);
                if (!string.Equals(uri.Scheme, "ms-appdata", StringComparison.OrdinalIgnoreCase) || !path.StartsWith("/local/", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Only ms-appdata:///local/ URIs are mapped by this stand-in: " + uri, nameof(uri));
                string file = IOPath.Combine(local, path.Substring("/local/".Length).Replace('/', IOPath.DirectorySeparatorChar));
                return File.Exists(file) ? new StorageFile(file) : throw StorageTask.NotFound(file);
            }).AsAsyncOperation();
        }

        internal static Stream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public IAsyncAction DeleteAsync()
        {
            return StorageTask.Run(() =>
            {
                if (!File.Exists(Path))
                    throw StorageTask.NotFound(Path);
                File.Delete(Path);
            });
        }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            return StorageTask.Run(() =>
            {
                var info = new FileInfo(Path);
                if (!info.Exists)
                    throw StorageTask.NotFound(Path);
                return new BasicProperties((ulong)info.Length, new DateTimeOffset(info.LastWriteTime));
            }).AsAsyncOperation();
        }

        /// <summary>Read: the file must exist; ReadWrite: created if missing.</summary>
        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return StorageTask.Run<IRandomAccessStream>(() => new StreamAdapter(accessMode == FileAccessMode.Read
                ? OpenRead(Path)
                : new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))).AsAsyncOperation();
        }
    }

    public static class FileIO
    {
        public static IAsyncOperation<IBuffer> ReadBufferAsync(IStorageFile file)
        {
            string path = file.Path;
            return StorageTask.Run(() => File.ReadAllBytes(path).AsBuffer()).AsAsyncOperation();
        }
    }
}
