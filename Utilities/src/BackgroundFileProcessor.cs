using MetroLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.UI.Core;

namespace Utilities {
    public class BackgroundFileProcessor : INotifyPropertyChanged {
        protected static readonly ILogger Log = LogManagerFactory.DefaultLogManager.GetLogger<BackgroundFileProcessor>();
        public ObservableCollection<FileManagementProblem> Messages { get; } = new ObservableCollection<FileManagementProblem>();
        /// <summary>
        /// Pending work in queue order, where a null destination marks a deletion; entries leave
        /// the list only after a worker pass has handled them.
        /// </summary>
        private List<(IStorageItem2, StorageFolder dest)> todo = new();
        public BackgroundFileProcessor() {
            // Any change to Messages also raises a change for InfoAvailable, so a binding on it
            // updates.
            Messages.CollectionChanged += (_, __) => Notify(nameof(InfoAvailable));
        }

        /// <summary>
        /// True while a batch is being counted or while any problem is listed.
        /// </summary>
        public bool InfoAvailable => Total > 0 || Messages.Count > 0;

        int total;
        /// <summary>
        /// Counts queued entries not marked discreet; it goes back to 0 only after a pass ends with
        /// nothing left queued.
        /// </summary>
        public int Total {
            get { return total; }
            set {
                if (total != value) {
                    total = value;
                    Notify(nameof(Total));
                    Notify(nameof(InfoAvailable));
                }
            }
        }

        int remain;
        /// <summary>
        /// Counts every queued entry, discreet ones included, and drops by one for each entry the
        /// worker handles.
        /// </summary>
        public int Remain {
            get { return remain; }
            set {
                if (remain != value) {
                    remain = value;
                    Notify(nameof(Remain));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void Notify(string prop) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Files are queued directly, while folders are walked recursively first; the inner calls
        /// pass kickoff false, so only the outermost call starts the worker.
        /// </summary>
        public virtual async Task Delete(IStorageItem i, bool kickoff = true, bool no_ui = false, bool discreet = false) {
            if (i is StorageFile s) {
                Delete(s, discreet);
                if (kickoff) {
                    Kickoff();
                }
            } else if (i is StorageFolder d) {
                await Delete(d, discreet);
                if (kickoff) {
                    Kickoff();
                }
            }
        }
        public void Export(IStorageItem i, bool kickoff = true, bool force = false) {
            if (i is StorageFile f) {
                Export(f, force);
                if (kickoff) {
                    Kickoff();
                }
            } else if (i is StorageFolder d) {
                Export(d);
                if (kickoff) {
                    Kickoff();
                }
            }
        }
        void Delete(StorageFile f, bool discreet) {
            if (f is null) return;
            // An item already in the queue, whether as a copy source or a deletion, is not queued
            // again, and a problem is listed instead.
            if (todo.Any(x => x.Item1.IsEqual(f))) {
                Log.Info("error " + f.Name);
                Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate("Cannot delete {0}\nIt is scheduled for copying"), f.Name), false, f));
            } else {
                todo.Add((f, null));
                if (!discreet)
                    Total++;
                Remain++;
            }
        }

        void Export(StorageFile f, bool force) {
            var d = GetUSBBuddy(f);
            QueueCopy(f, d, force);
        }
        //export or copy
        public void QueueCopy(StorageFile f, StorageFolder dest, bool force = false, bool discreet = false) {
            if (f is null) {
                Log.Info("Ignoring null copy to " + dest?.Name);
                return;
            }
            if (dest is null) {
                Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate("Cannot copy {0}\nThe destination cannot be created"), f.Name), true, f));
                return;
            }
            // With force, a deletion of the same-named file in the destination is queued ahead of
            // the copy, so HandleFile finds no existing file and copies; if the lookup gives null,
            // nothing extra is queued.
            if (force) {
                var d = FileHandler.GetFile(dest, f.Name, true);
                Delete(d, discreet);
            }
            todo.Add((f, dest));
            if (!discreet)
                Total++;
            Remain++;
        }

        /// <summary>
        /// Subfolders are created in the destination right away, and only the files are queued, so
        /// the folder structure exists before any copy runs.
        /// </summary>
        public async Task QueueCopy(StorageFolder d, StorageFolder dest, bool force = false) {
            if (dest is null) {
                Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate("Cannot copy {0}\nThe destination cannot be created"), d.Name), true, d));
                return;
            }

            var items = await d.GetItemsAsync();
            foreach (var item in items)
                if (item is StorageFile f)
                    QueueCopy(f, dest, force);
                else if (item is StorageFolder folder) {
                    var new_dest = await dest.CreateFolderAsync(folder.Name, CreationCollisionOption.OpenIfExists);
                    await QueueCopy(folder, new_dest, force);
                }
        }
        /// <summary>
        /// Maps a file to a folder on the USB root: "Miz21" maps to Pictures, "Data Files" maps to
        /// Data Files, and any other root segment gives null. Under that folder it goes two levels
        /// down, using the names of the file's grandparent and parent folders.
        /// </summary>
        StorageFolder GetUSBBuddy(StorageFile f) {
            try {
                var path = f.Path;
                // The path is split at its last four separators. For example, in
                // "X\Miz21\A\B\f.jpg" the root segment is "Miz21", p1..p2 gives "A" and p2..p3
                // gives "B".
                int p3 = path.LastIndexOf(Path.DirectorySeparatorChar);
                // With too few separators, a LastIndexOf or Substring call can throw, and the
                // catch below turns that into null.
                int p2 = path.LastIndexOf(Path.DirectorySeparatorChar, p3 - 1);
                int p1 = path.LastIndexOf(Path.DirectorySeparatorChar, p2 - 1);
                int p0 = path.LastIndexOf(Path.DirectorySeparatorChar, p1 - 1);
                var usb = FileHandler.GetUSBRoot();
                var root = path.Substring(p0 + 1, p1 - p0 - 1);
                if (root == "Miz21")
                    usb = FileHandler.GetFolder(usb, "Pictures");
                else if (root == "Data Files")
                    usb = FileHandler.GetFolder(usb, "Data Files");
                else
                    usb = null;
                if (usb == null)
                    return null;
                // For the example path this gives USB root\Pictures\A\B; a null here makes
                // QueueCopy list the destination as impossible to create.
                return FileHandler.GetFolder(FileHandler.GetFolder(usb, path.Substring(p1 + 1, p2 - p1 - 1)), path.Substring(p2 + 1, p3 - p2 - 1));
            } catch {
                return null;
            }
        }
        /// <summary>
        /// Children are queued before the folder itself, so the folder entry runs only after its
        /// contents have been deleted.
        /// </summary>
        async Task Delete(StorageFolder d, bool discreet) {
            foreach (var item in await d.GetItemsAsync())
                await Delete(item, kickoff: false, discreet: discreet);
            todo.Add((d, null));
            if (!discreet)
                Total++;
            Remain++;
        }

        /// <summary>
        /// Queues the folder together with everything inside it for deletion, without adding to
        /// Total.
        /// </summary>
        public async Task DeleteFolderContents(StorageFolder d, bool kickoff = true) {
            await Delete(d, discreet: true);
            if (kickoff)
                Kickoff();
        }

        void Export(StorageFolder d) {
            // The listing is awaited synchronously, so the calling thread blocks; subfolders
            // recurse through Export(IStorageItem, ...).
            foreach (var item in d.GetItemsAsync().AsTask().GetAwaiter().GetResult())
                Export(item, kickoff: false);
        }
        public CoreDispatcher Dispatcher { get; set; }

        public void Kickoff() {
            // Only one worker runs at a time. Entries queued while it runs are picked up by its
            // loop or by the restart in its continuation.
            if (worker == null || worker.IsCompleted) {
                try {
                    // The continuation runs on the caller's synchronization context when one
                    // exists, so Total and the restart are handled on that context.
                    var scheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;
                    worker = Task.Run(async () => {
                        int i;
                        for (i = 0; i < todo.Count; i++) {
                            (var item, var dest) = todo[i];

                            if (item is StorageFile f)
                                await HandleFile(f, dest);
                            else
                                await HandleDir(item as StorageFolder);

                            if (Dispatcher != null) {
                                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Remain--);
                            } else {
                                Remain--;
                            }
                        }

                        if (Dispatcher != null) {
                            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => {
                                // Only the i entries this pass handled are removed, which keeps
                                // entries appended after the loop ended.
                                todo.RemoveRange(0, i);
                            });
                        } else {
                            todo.RemoveRange(0, i);
                        }

                    }).ContinueWith(async (d) => {
                        // Entries queued after the loop finished start another pass, as this
                        // continuation no longer counts as the worker; otherwise Total is cleared
                        // after a 1.5 second pause so the finished count stays visible briefly,
                        // unless a pass started during the pause is still running.
                        if (todo.Count > 0) {
                            worker = null;
                            Kickoff();
                        } else {
                            await Task.Delay(1500);
                            if (worker.IsCompleted)
                                Total = 0;
                        }
                    }, scheduler);
                } catch (Exception x) {
                    // Only failures while setting up the worker land here; HandleFile and
                    // HandleDir catch their own errors.
                    Log.Info("Something went poorly in file handler", x);
                }
            }
        }

        /// <summary>
        /// A folder is deleted only if the delete call succeeds; every failure is reported as the
        /// folder not being empty.
        /// </summary>
        private async Task HandleDir(StorageFolder d) {
            try {
                await d.DeleteAsync();
            } catch (Exception ex) {
                if (Dispatcher != null)
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => {
                        Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate("Cannot delete folder {0}\nIt is not empty"), d.Name), false, d));
                    });
                Log.Info("error deleting dir", ex);
            }
        }

        Task worker;
        /// <summary>
        /// A null destination means delete the file. If a same-named file already exists at the
        /// destination, nothing is copied, and the result is true only when both sizes match; for
        /// example, 4096 and 4096 bytes give true.
        /// </summary>
        async Task<bool> HandleFile(StorageFile f, StorageFolder dest) {
            try {
                if (dest is null) {
                    await f.DeleteAsync();
                    return true;
                }
                if (await dest.TryGetItemAsync(f.Name) is StorageFile fc) {
                    var source_props = f.GetBasicPropertiesAsync().AsTask();
                    var dest_props = fc.GetBasicPropertiesAsync().AsTask();
                    await Task.WhenAll(source_props, dest_props);
                    return source_props.Result.Size == dest_props.Result.Size;
                }
                ulong size = await FileHandler.GetFileSize(f);
                var root = await FileHandler.GetUSBRootAsync();
                // The destination counts as USB when its path starts with the USB root path; this
                // chooses the device named in the space message.
                var to_usb = root != null && dest.Path.StartsWith(root.Path);
                // Asks for twice the file size, so a 10 MB file needs room for 20 MB as judged by
                // CheckDiskSpace.
                if (!FileHandler.CheckDiskSpace(dest, to_usb, size * 2)) {
                    if (Dispatcher != null) {
                        var reason = string.Format(Aapp.Translate("There is not enough space left on the {0} device."), to_usb ? Aapp.Translate("USB") : Aapp.Translate("MIZ-21C"));
                        await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => {
                            Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate("Cannot copy {0}:\n{1}"), f.Name, reason), true, f, dest));
                        });
                    }
                    return false;
                }
                // FailIfExists makes the copy throw if a file of that name appeared after the
                // earlier check, and the catch reports it.
                await f.CopyAsync(dest, f.Name, NameCollisionOption.FailIfExists);
                return true;
            } catch (Exception ex) {
                if (Dispatcher != null) {
                    // The message wording follows the operation: a null destination means a failed
                    // delete, otherwise a failed copy.
                    var format = dest == null ? "Cannot delete {0}:\n{1}" : "Cannot copy {0}:\n{1}";
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => {
                        Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate(format), f.Name, ex.Message), dest != null, f, dest));
                    });
                }
                Log.Info(f.Path, ex);
                return false;
            }
        }
    }
}
