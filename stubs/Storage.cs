// Stand-in for Windows.Storage: real files and folders under STORAGE_ROOT (default: "storage" beside
// the program); Path is the real path. A missing item throws FileNotFoundException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }
    public enum NameCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2 }
    public enum StorageItemTypes { None = 0, File = 1, Folder = 2 }
    [Flags]
    public enum FileAttributes { Normal = 0, ReadOnly = 1, Directory = 16, Archive = 32, Temporary = 256, LocallyIncomplete = 512 }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        bool IsOfType(StorageItemTypes type);
    }

    public interface IStorageItem2 : IStorageItem
    {
        bool IsEqual(IStorageItem item);
    }

    /// <summary>The folders of the stand-in machine, each made under STORAGE_ROOT on first use.</summary>
    internal static class StorageRoot
    {
        internal static string Root => Environment.GetEnvironmentVariable("STORAGE_ROOT") ?? IOPath.Combine(AppContext.BaseDirectory, "storage");
        internal static string Dir(string name) => Directory.CreateDirectory(IOPath.Combine(Root, name)).FullName;
        internal static void MustExist(bool exists, string path)
        {
            if (!exists) throw new FileNotFoundException("The system cannot find the file specified.", path);
        }
    }

    public static class KnownFolders
    {
        public static StorageFolder RemovableDevices => new StorageFolder(StorageRoot.Dir("RemovableDevices"));
        public static StorageFolder DocumentsLibrary => new StorageFolder(StorageRoot.Dir("Documents"));
        public static StorageFolder PicturesLibrary => new StorageFolder(StorageRoot.Dir("Pictures"));
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();
        public StorageFolder LocalFolder => new StorageFolder(StorageRoot.Dir("LocalState"));
        public StorageFolder TemporaryFolder => new StorageFolder(StorageRoot.Dir("TempState"));
        public StorageFolder LocalCacheFolder => new StorageFolder(StorageRoot.Dir("LocalCache"));
    }

    public sealed class StorageFolder : IStorageItem2
    {
        internal StorageFolder(string path) { Path = IOPath.TrimEndingDirectorySeparator(path); }

        public string Path { get; }
        public string Name => IOPath.GetFileName(Path);
        public FileAttributes Attributes =>
            FileAttributes.Directory | (new DirectoryInfo(Path).Attributes.HasFlag(global::System.IO.FileAttributes.ReadOnly) ? FileAttributes.ReadOnly : FileAttributes.Normal);
        public StorageItemContentProperties Properties => new StorageItemContentProperties(Path);
        public bool IsOfType(StorageItemTypes type) => type == StorageItemTypes.Folder;
        public bool IsEqual(IStorageItem item) => item is StorageFolder && item.Path == Path;

        string Child(string name) => IOPath.Combine(Path, name);

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options) => AsyncInfo.From(() =>
        {
            var path = Child(desiredName);
            // Of the collision options, only FailIfExists is acted on; otherwise an existing
            // folder is opened as it is. The real GenerateUniqueName picks a new name, and the
            // real ReplaceExisting replaces the folder.
            if (Directory.Exists(path) && options == CreationCollisionOption.FailIfExists)
                throw new IOException($"Cannot create a file when that file already exists: {path}");
            return new StorageFolder(Directory.CreateDirectory(path).FullName);
        });

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => AsyncInfo.From(() =>
        {
            var path = Child(desiredName);
            var exists = File.Exists(path);
            if (exists && options == CreationCollisionOption.FailIfExists)
                throw new IOException($"Cannot create a file when that file already exists: {path}");
            // An existing file is kept for GenerateUniqueName too, where the real call would
            // create one under a new name.
            if (!exists || options == CreationCollisionOption.ReplaceExisting)
                File.WriteAllBytes(path, Array.Empty<byte>());
            return new StorageFile(path);
        });

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name) => AsyncInfo.From(() =>
        {
            StorageRoot.MustExist(Directory.Exists(Child(name)), Child(name));
            return new StorageFolder(Child(name));
        });

        public IAsyncOperation<StorageFile> GetFileAsync(string name) => AsyncInfo.From(() =>
        {
            StorageRoot.MustExist(File.Exists(Child(name)), Child(name));
            return new StorageFile(Child(name));
        });

        public IAsyncOperation<IStorageItem> TryGetItemAsync(string name) => AsyncInfo.From(() =>
            Directory.Exists(Child(name)) ? new StorageFolder(Child(name)) : File.Exists(Child(name)) ? (IStorageItem)new StorageFile(Child(name)) : null);

        IReadOnlyList<StorageFolder> Folders() => Directory.GetDirectories(Path).Order(StringComparer.Ordinal).Select(p => new StorageFolder(p)).ToList();
        IReadOnlyList<StorageFile> Files() => Directory.GetFiles(Path).Order(StringComparer.Ordinal).Select(p => new StorageFile(p)).ToList();

        public IAsyncOperation<IReadOnlyList<StorageFolder>> GetFoldersAsync() => AsyncInfo.From(Folders);
        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync() => AsyncInfo.From(Files);
        public IAsyncOperation<IReadOnlyList<IStorageItem>> GetItemsAsync() =>
            AsyncInfo.From<IReadOnlyList<IStorageItem>>(() => Folders().Concat<IStorageItem>(Files()).ToList());

        /// <summary>A folder that still holds items is not deleted: its callers delete the children first.</summary>
        public IAsyncAction DeleteAsync() => AsyncInfo.From(() =>
        {
            StorageRoot.MustExist(Directory.Exists(Path), Path);
            // Directory.Delete without recursion throws IOException on a folder that holds
            // anything, while the real DeleteAsync removes the folder with its contents.
            Directory.Delete(Path);
        });
    }

    public sealed class StorageFile : IStorageItem2
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; private set; }
        public string Name => IOPath.GetFileName(Path);
        public DateTimeOffset DateCreated => new DateTimeOffset(File.GetCreationTime(Path));
        public bool IsOfType(StorageItemTypes type) => type == StorageItemTypes.File;
        public bool IsEqual(IStorageItem item) => item is StorageFile && item.Path == Path;

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync() => AsyncInfo.From(() =>
        {
            StorageRoot.MustExist(File.Exists(Path), Path);
            return new BasicProperties((ulong)new FileInfo(Path).Length);
        });

        public IAsyncAction DeleteAsync() => AsyncInfo.From(() =>
        {
            StorageRoot.MustExist(File.Exists(Path), Path);
            File.Delete(Path);
        });

        public IAsyncAction RenameAsync(string desiredName, NameCollisionOption option) => AsyncInfo.From(() =>
        {
            var path = IOPath.Combine(IOPath.GetDirectoryName(Path), desiredName);
            // Only ReplaceExisting may overwrite. A taken name throws IOException for
            // GenerateUniqueName as it does for FailIfExists, where the real call would pick a
            // unique name.
            File.Move(Path, path, option == NameCollisionOption.ReplaceExisting);
            Path = path;
        });

        public IAsyncOperation<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) => AsyncInfo.From(() =>
        {
            var path = IOPath.Combine(destinationFolder.Path, desiredNewName);
            // The collision options behave as in RenameAsync: GenerateUniqueName does not make a
            // new name.
            File.Copy(Path, path, option == NameCollisionOption.ReplaceExisting);
            return new StorageFile(path);
        });
    }

    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(StorageFile file) => AsyncInfo.From(() => File.ReadAllText(file.Path));
        public static IAsyncAction WriteTextAsync(StorageFile file, string contents) => AsyncInfo.From(() => File.WriteAllText(file.Path, contents));
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size) { Size = size; }
        public ulong Size { get; }
    }

    public sealed class StorageItemContentProperties
    {
        readonly string path;
        internal StorageItemContentProperties(string path) { this.path = path; }

        /// <summary>Knows "System.FreeSpace": the free bytes of the drive that holds the item.</summary>
        public IAsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> propertiesToRetrieve) => AsyncInfo.From(() =>
        {
            IDictionary<string, object> found = new Dictionary<string, object>();
            foreach (var name in propertiesToRetrieve.Where(n => n == "System.FreeSpace"))
                found[name] = (ulong)new DriveInfo(path).AvailableFreeSpace;
            return found;
        });
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this StorageFile windowsRuntimeFile) => Task.Run<Stream>(() => File.OpenRead(windowsRuntimeFile.Path));
    }
}
