/*
 * Wraps Windows.Storage calls for finding a writable removable drive, opening or creating folders,
 * fetching files, renaming, deleting folder trees, reading a multi-language string table and
 * checking free space. Most synchronous helpers share one pattern: they start the storage call on
 * the thread pool with Task.Run, arm a CancellationTokenSource to cancel after TimeoutSeconds,
 * block on the result, and turn failures into null or false. The Clear* methods chain GetFolder
 * into DeleteItem in children-only mode, so each named folder is emptied but kept. TimeoutSeconds
 * is static and read at every call, so a change affects only later operations. The async variants
 * await directly, with no timeout.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.ApplicationModel;
using System.Collections.Generic;
using MetroLog;

namespace Utilities
{
    /// <summary>
    /// Each member's ordinal is used as a column index into langstrings.txt. ENGLISH is 0 and so
    /// selects field 0, the key column itself, FRENCH selects field 1, and so on. Reordering the
    /// members changes which column is read.
    /// </summary>
    public enum Language { ENGLISH, FRENCH, GERMAN, SPANISH, CHINESE }
    public class FileHandler
    {
        protected static readonly ILogger Log = LogManagerFactory.DefaultLogManager.GetLogger<FileHandler>();

        public static BackgroundFileProcessor Processor { get; protected set; } = new BackgroundFileProcessor();
        private static bool use_removable = false;
        public static bool UseRemovableStorage { get => use_removable; set => use_removable = value; }
        /// <summary>
        /// Deadline for each blocking storage call in this class. It is read fresh each time a
        /// CancellationTokenSource is armed.
        /// </summary>
        private static uint timeout_secs = 5;
        public static uint TimeoutSeconds { get => timeout_secs; set => timeout_secs = value; }

        // some osd files can take longer to move and delete due to their size
        // file ownership solves it (for kvdb, at least)
        private static uint dfile_timeout_secs = 30;
        public static uint DataFileTimeoutSeconds { get => dfile_timeout_secs; set => dfile_timeout_secs = value; }
        /// <summary>
        /// Picks the first removable drive whose attributes are neither ReadOnly nor
        /// LocallyIncomplete, then opens or creates MIZ-21C on it. Only that first qualifying drive
        /// is tried: if creating the folder throws, null is returned and later drives are not
        /// considered. Null also results when there are no devices or none qualifies.
        /// </summary>
        public static async Task<StorageFolder> GetUSBRootAsync()
        {
            StorageFolder r = KnownFolders.RemovableDevices;
            if (r != null)
            {
                IReadOnlyList<StorageFolder> drives = await r.GetFoldersAsync();
                if (drives.Count == 0)
                {
                    Log.Trace("no devices found");
                    return null;
                }
                foreach (StorageFolder f in drives)
                {
                    if (!f.Attributes.HasFlag(Windows.Storage.FileAttributes.ReadOnly) && !f.Attributes.HasFlag(Windows.Storage.FileAttributes.LocallyIncomplete))
                    {
                        try
                        {
                            return await f.CreateFolderAsync("MIZ-21C", CreationCollisionOption.OpenIfExists);
                        }
                        catch (Exception e) { Log.Info("usb root", e); return null; }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Blocking counterpart of GetUSBRootAsync. The drive enumeration is waited on with no
        /// timeout, and only the folder creation goes through GetFolder's TimeoutSeconds limit. A
        /// failure there yields null, as in the async version.
        /// </summary>
        public static StorageFolder GetUSBRoot()
        {
            StorageFolder r = KnownFolders.RemovableDevices;
            if (r != null)
            {
                IReadOnlyList<StorageFolder> drives = r.GetFoldersAsync().AsTask().GetAwaiter().GetResult();
                if (drives.Count == 0)
                {
                    Log.Trace("no devices found");
                    return null;
                }
                foreach (StorageFolder f in drives)
                {
                    if (!f.Attributes.HasFlag(Windows.Storage.FileAttributes.ReadOnly) && !f.Attributes.HasFlag(Windows.Storage.FileAttributes.LocallyIncomplete))
                    {
                        return GetFolder(f, "MIZ-21C");
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Opens the folder, creating it if absent, with no timeout. Errors are logged and give
        /// null, and a null base also gives null.
        /// </summary>
        public static async Task<StorageFolder> GetFolderAsync(StorageFolder baseFolder, string folder)
        {
            if (baseFolder != null)
            {
                try { return await baseFolder.CreateFolderAsync(folder, CreationCollisionOption.OpenIfExists); }
                catch (Exception e) { Log.Info("failed to create folder " + folder, e); }
            }
            return null;
        }
        /// <summary>
        /// Each line of Assets/langstrings.txt is pipe-separated, with the lookup key in field 0
        /// and the text for each Language ordinal in the fields after it. Any exception ends the
        /// read; entries already added stay in the caller's dictionary. Examples are a duplicate
        /// key rejected by Dictionary.Add, a line with fewer fields than the language index needs,
        /// or a timeout.
        /// </summary>
        public static void LoadLangStrings(Language lang, Dictionary<string, string> lang_strings)
        {
            StorageFolder install_folder = GetFolder(Package.Current.InstalledLocation, "Assets");
            StorageFile lang_strings_file = GetFile(install_folder, "langstrings.txt");
            if (lang_strings_file != null)
            {
                using (CancellationTokenSource c = new CancellationTokenSource())
                {
                    c.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                    // Task.Run checks the token only before the delegate starts, and
                    // OpenStreamForReadAsync itself is given no token.
                    Task<Stream> t = Task.Run(
                        () => lang_strings_file.OpenStreamForReadAsync(),
                        c.Token);
                    try
                    {
                        using (Stream lang_strings_data_stream = t.GetAwaiter().GetResult())
                        using (StreamReader lang_string_stream = new StreamReader(lang_strings_data_stream))
                        {
                            while (!lang_string_stream.EndOfStream)
                            {
                                String[] s = lang_string_stream.ReadLine().Split('|');
                                // The two-character sequence backslash-n is turned into a real
                                // newline in both key and value. For example, the line
                                // Hello\nWorld|Bonjour\nMonde with FRENCH maps Hello⏎World to
                                // Bonjour⏎Monde.
                                lang_strings.Add(s[0].Replace("\\n", "\n"), s[(int)lang].Replace("\\n", "\n"));
                            }
                        }
                    }
                    catch (Exception e) { Log.Info("error reading lang_strings", e); }
                }
            }
        }

        /// <summary>
        /// Empties LocalCacheFolder but keeps the folder itself.
        /// </summary>
        public static void ClearLocalCache()
        {
            StorageFolder local_cache = ApplicationData.Current.LocalCacheFolder;
            DeleteItem(local_cache, true);
        }

        /// <summary>
        /// GetFolder uses OpenIfExists, so a missing Miz21 folder is created first and then
        /// emptied.
        /// </summary>
        public static void ClearLocalPictures()
        {
            StorageFolder pictures_folder = KnownFolders.PicturesLibrary;
            StorageFolder miz_folder = GetFolder(pictures_folder, "Miz21");
            DeleteItem(miz_folder, true);
        }

        /// <summary>
        /// Empties Documents/Data Files, creating it first if it is missing.
        /// </summary>
        public static void ClearLocalDFiles()
        {
            StorageFolder documents_folder = KnownFolders.DocumentsLibrary;
            StorageFolder dfiles_folder = GetFolder(documents_folder, "Data Files");
            DeleteItem(dfiles_folder, true);
        }

        /// <summary>
        /// Empties Documents/Applications, creating it first if it is missing.
        /// </summary>
        public static void ClearLocalTechniques()
        {
            StorageFolder documents_folder = KnownFolders.DocumentsLibrary;
            StorageFolder techniques_folder = GetFolder(documents_folder, "Applications");
            DeleteItem(techniques_folder, true);
        }

        /// <summary>
        /// A null file or an empty name makes this a no-op. ReplaceExisting overwrites any sibling
        /// with the same name. The token is passed into AsTask, so the rename itself is cancelled
        /// at the timeout. Failures are only logged, so the caller cannot tell whether the rename
        /// happened.
        /// </summary>
        public static void RenameItem(StorageFile f, string newname)
        {
            if (f == null || String.IsNullOrEmpty(newname))
                return;
            using (CancellationTokenSource c = new CancellationTokenSource())
            {
                c.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                Task t = Task.Run(() => f.RenameAsync(newname, NameCollisionOption.ReplaceExisting).AsTask(c.Token), c.Token);
                try { t.GetAwaiter().GetResult(); }
                catch (Exception e) { Log.Info($"error renaming to {newname}", e); }
            }
        }

        /// <summary>
        /// Deletes an item recursively. Null, and items that are neither file nor folder, return
        /// true. The result turns false only when listing this folder fails or deleting this item
        /// itself fails. A failed child just keeps its parent folder from being deleted. In
        /// children-only mode the folder is never deleted and only its contents are removed.
        /// </summary>
        public static bool DeleteItem(IStorageItem item, bool just__kids_if_folder = false)
        {
            bool ok = true;
            if (item == null)
                return true;
            if (item.IsOfType(StorageItemTypes.Folder))
            {
                StorageFolder folder = item as StorageFolder;
                using (CancellationTokenSource deletec = new CancellationTokenSource())
                {
                    deletec.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                    Task<IReadOnlyList<IStorageItem>> t = Task.Run(() => folder.GetItemsAsync().AsTask(deletec.Token), deletec.Token);
                    try
                    {
                        bool childok = true;
                        // Blocking on the listing inside the try means a timeout or listing error
                        // lands in the bare catch and marks the result false.
                        foreach (IStorageItem sub in t.GetAwaiter().GetResult())
                        {
                            // Children are always deleted in full mode, so whole subtrees go. The
                            // non-short-circuit &= still attempts every remaining child after one
                            // fails.
                            childok &= DeleteItem(sub, false);
                        }
                        if (childok && !just__kids_if_folder) //deleting subfolders last
                        {
                            using (CancellationTokenSource deletec2 = new CancellationTokenSource())
                            {
                                deletec2.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                                Task del = Task.Run(() => folder.DeleteAsync().AsTask(deletec2.Token), deletec2.Token);
                                try { del.GetAwaiter().GetResult(); }
                                catch (Exception e) { Log.Info("error deleting folder", e); ok = false; }
                            }
                        }
                    }
                    catch { ok = false; }
                }
            }
            else if (item.IsOfType(StorageItemTypes.File))
            {
                StorageFile file = item as StorageFile;
                using (CancellationTokenSource deletec2 = new CancellationTokenSource())
                {
                    deletec2.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                    Task del = Task.Run(() => file.DeleteAsync().AsTask(deletec2.Token), deletec2.Token);
                    try { del.GetAwaiter().GetResult(); }
                    catch (Exception e) { Log.Info("error deleting file", e); ok = false; }
                }
            }
            return ok;
        }

        /// <summary>
        /// Null gives 0. There is no timeout or catch, so storage errors reach the awaiting caller.
        /// </summary>
        public static async Task<ulong> GetFileSize(StorageFile f)
        {
            if (f != null)
            {
                BasicProperties bp = await f.GetBasicPropertiesAsync();
                return bp.Size;
            }
            return 0;
        }

        public static async Task<ulong> GetFreeSpace(StorageFolder f)
        {
            if (f != null)
            {
                // Asks the shell property system for System.FreeSpace on the folder's volume. The
                // unboxing cast below requires the stored value to be a boxed ulong.
                IDictionary<string, object> iproperties = await f.Properties.RetrievePropertiesAsync(new List<String> { "System.FreeSpace" });
                return (ulong)iproperties["System.FreeSpace"];
            }
            return 0;
        }

        /// <summary>
        /// Returns false on any error or timeout. USB targets need only the bytes to be written;
        /// other targets also need a 1,000,000,000-byte margin. For example, a 500,000,000-byte
        /// write to local storage needs at least 1,500,000,000 bytes free. A null folder reports 0
        /// free, so only a zero-byte USB write passes.
        /// </summary>
        public static bool CheckDiskSpace(StorageFolder f, bool to_usb, ulong sz_to_write)
        {
            ulong s = 0;
            using (CancellationTokenSource c = new CancellationTokenSource())
            {
                c.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                Task<ulong> t = Task.Run(() => GetFreeSpace(f), c.Token);
                // Wait(c.Token) throws OperationCanceledException when the deadline passes, so
                // Result is read only after the task has finished.
                try { t.Wait(c.Token); s = t.Result; }
                catch (Exception e) { Log.Info("check disk space issue", e); return false; }
            }
            return s >= (to_usb ? sz_to_write : sz_to_write + 1000000000);
        }

        /// <summary>
        /// Blocking open-or-create with a timeout. A null base, a timeout or any storage error
        /// returns null without logging, so callers such as the Clear* methods then pass null to
        /// DeleteItem, which treats it as success.
        /// </summary>
        public static StorageFolder GetFolder(StorageFolder baseFolder, string folder)
        {
            if (baseFolder != null)
            {
                using (CancellationTokenSource c = new CancellationTokenSource())
                {
                    c.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                    Task<StorageFolder> t = Task.Run(() => baseFolder.CreateFolderAsync(folder, CreationCollisionOption.OpenIfExists).AsTask(c.Token), c.Token);
                    try { return t.GetAwaiter().GetResult(); }
                    catch { return null; }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a missing file, a timeout or any other error, and none of these are
        /// logged. Callers therefore test for null instead of checking existence first.
        /// </summary>
        public static StorageFile GetFile(StorageFolder baseFolder, string name, bool failure_expected = false)
        {
            if (baseFolder != null)
            {
                using (CancellationTokenSource c = new CancellationTokenSource())
                {
                    c.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                    Task<StorageFile> t = Task.Run(() => baseFolder.GetFileAsync(name).AsTask(c.Token), c.Token);
                    try { return t.GetAwaiter().GetResult(); }
                    catch (Exception) { return null; } //some files may not exist, so no need to to do a first check like that every time
                }
            }
            return null;
        }

        /// <summary>
        /// Awaits the lookup with no timeout and maps every exception, including a missing file, to
        /// null.
        /// </summary>
        public static async Task<StorageFile> GetFileAsync(StorageFolder baseFolder, string name)
        {
            if (baseFolder != null)
            {
                try { return await baseFolder.GetFileAsync(name); }
                catch (Exception) { }
            }
            return null;
        }
    }
}
