/*
 * Calls the Utilities library in-process against a fresh storage root, with each folder it needs
 * made on disk just before the call under test. The translation checks switch the language
 * directly, or through a region file and InitFromGeo. The file checks compare the library's
 * results with what the file system then holds. The queue checks drive a BackgroundFileProcessor
 * and wait, by polling Remain, until it has finished. One of them swaps in a
 * SynchronizationContext to control when the queue's posted work runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Utilities;
using Windows.Storage;
using Xunit;

namespace Tests
{
    public class UtilitiesTests : FreshStorage
    {
        [Fact]
        public void TranslateFollowsTheLanguageAndTheHomeRegion()
        {
            Aapp.SetLanguage(Language.GERMAN);
            Assert.Equal("Ordner x kann nicht gelöscht werden\nEr ist nicht leer", string.Format(Aapp.Translate("Cannot delete folder {0}\nIt is not empty"), "x"));
            // A string with no translation comes back unchanged.
            Assert.Equal("Not in the file", Aapp.Translate("Not in the file"));
            Aapp.SetLanguage(Language.ENGLISH);
            Assert.Equal("Cancel", Aapp.Translate("Cancel"));

            // "FR" gives French, yet "FRA" falls back to English; "DEU", "ESP" and "CNX" give
            // their languages, and "US" gives English.
            foreach (var (region, expected) in new[] { ("FR", "Aucune clé USB trouvée."), ("FRA", "No USB drive found."), ("DEU", "Kein USB-Laufwerk gefunden."),
                ("ESP", "No se encontró ninguna unidad USB."), ("CNX", "未找到 USB 驱动器。"), ("US", "No USB drive found.") })
            {
                File.WriteAllText(Path.Combine(Root, "HomeGeographicRegion"), region);
                Aapp.InitFromGeo();
                Assert.Equal(expected, Aapp.Translate("No USB drive found."));
            }
        }

        [Fact]
        public async Task UsbRootIsTheAppFolderOnTheFirstWritableDrive()
        {
            // Without a RemovableDevices folder both calls give null.
            Assert.Null(await FileHandler.GetUSBRootAsync());
            Assert.Null(FileHandler.GetUSBRoot());

            // Drive A is left readable but not writable by its owner, so B, the first writable
            // drive, must be the one chosen.
            File.SetUnixFileMode(Make("RemovableDevices", "A"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Make("RemovableDevices", "B");
            var expected = Path.Combine(Root, "RemovableDevices", "B", "MIZ-21C");
            Assert.Equal(expected, (await FileHandler.GetUSBRootAsync()).Path);
            // With the MIZ-21C folder removed, the synchronous call must still return its path and
            // create it again.
            Directory.Delete(expected);
            Assert.Equal(expected, FileHandler.GetUSBRoot().Path);
            Assert.True(Directory.Exists(expected));
        }

        [Fact]
        public async Task FileHelpersFindRenameMeasureAndDelete()
        {
            var folder = FileHandler.GetFolder(KnownFolders.DocumentsLibrary, "Work");
            Assert.Equal(Path.Combine(Root, "Documents", "Work"), folder.Path);
            Assert.Null(FileHandler.GetFile(folder, "a.txt"));
            Assert.Null(await FileHandler.GetFileAsync(folder, "a.txt"));

            File.WriteAllText(Path.Combine(folder.Path, "a.txt"), "12345");
            var a = await FileHandler.GetFileAsync(folder, "a.txt");
            // "12345" is five bytes, so the size is 5.
            Assert.Equal(5UL, await FileHandler.GetFileSize(a));
            FileHandler.RenameItem(a, "b.txt");
            Assert.Null(FileHandler.GetFile(folder, "a.txt"));
            Assert.Equal("12345", File.ReadAllText(FileHandler.GetFile(folder, "b.txt").Path));

            File.WriteAllText(Path.Combine(Make("Documents", "Work", "Sub"), "c.txt"), "c");
            // With true, DeleteItem empties the folder, including nested ones, but keeps it;
            // without it, the folder itself goes.
            Assert.True(FileHandler.DeleteItem(folder, true));
            Assert.Empty(Directory.GetFileSystemEntries(folder.Path));
            File.WriteAllText(Path.Combine(Make("Documents", "Work", "Sub"), "c.txt"), "c");
            Assert.True(FileHandler.DeleteItem(folder));
            Assert.False(Directory.Exists(folder.Path));
        }

        [Fact]
        public async Task CheckDiskSpaceKeepsAGigabyteFreeOnlyOnLocalTargets()
        {
            var documents = KnownFolders.DocumentsLibrary;
            var free = await FileHandler.GetFreeSpace(documents);
            // With 10 GB free, size is 9.5 GB and 0.5 GB would remain. With 800 MB free, size is
            // 400 MB and 400 MB would remain. Either way less than a gigabyte is left, so the call
            // with false must refuse and the one with true must accept.
            var size = free > 1000000000 ? free - 500000000 : free / 2;
            Assert.True(FileHandler.CheckDiskSpace(documents, true, size));
            Assert.False(FileHandler.CheckDiskSpace(documents, false, size));
        }

        [Fact]
        public void ClearLocalEmptiesEachFolderAndKeepsIt()
        {
            foreach (var (clear, path) in new (Action, string)[] { (FileHandler.ClearLocalCache, Make("LocalCache")), (FileHandler.ClearLocalPictures, Make("Pictures", "Miz21")),
                (FileHandler.ClearLocalDFiles, Make("Documents", "Data Files")), (FileHandler.ClearLocalTechniques, Make("Documents", "Applications")) })
            {
                // Each folder gets a file inside a subfolder and one at its top, so clearing must
                // remove nested items too.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(path, "sub")).FullName, "x"), "x");
                File.WriteAllText(Path.Combine(path, "y"), "y");
                clear();
                Assert.True(Directory.Exists(path));
                Assert.Empty(Directory.GetFileSystemEntries(path));
            }
        }

        [Fact]
        public async Task QueueCopiesExportsAndDeletes()
        {
            Make("RemovableDevices", "USB1");
            var usb = await FileHandler.GetUSBRootAsync();
            var processor = new BackgroundFileProcessor();

            File.WriteAllText(Path.Combine(Make("Documents", "Tree"), "top.txt"), "top");
            File.WriteAllText(Path.Combine(Make("Documents", "Tree", "Inner"), "inner.txt"), "inner");
            var tree = await KnownFolders.DocumentsLibrary.GetFolderAsync("Tree");
            // Copying a folder puts its contents at the target: top.txt lands directly in the USB
            // root, and Inner keeps its own name.
            await processor.QueueCopy(tree, usb);
            processor.Kickoff();
            await Drained(processor);
            Assert.Equal("top", File.ReadAllText(Path.Combine(usb.Path, "top.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(usb.Path, "Inner", "inner.txt")));

            File.WriteAllText(Path.Combine(Make("Pictures", "Miz21", "A", "B"), "f.jpg"), "jpg");
            var picture = FileHandler.GetFile(FileHandler.GetFolder(FileHandler.GetFolder(FileHandler.GetFolder(KnownFolders.PicturesLibrary, "Miz21"), "A"), "B"), "f.jpg");
            // Export keeps the path below Pictures/Miz21: A/B/f.jpg ends up in Pictures/A/B/f.jpg
            // on the drive.
            processor.Export(picture);
            await Drained(processor);
            Assert.Equal("jpg", File.ReadAllText(Path.Combine(usb.Path, "Pictures", "A", "B", "f.jpg")));

            var top = FileHandler.GetFile(tree, "top.txt");
            var refusing = new BackgroundFileProcessor();
            refusing.QueueCopy(top, usb);
            // top.txt is still queued for copying (kickoff is never called), so deleting it is
            // refused with a single message that names the file.
            await refusing.Delete(top, kickoff: false);
            Assert.Contains("top.txt", Assert.Single(refusing.Messages).Message);

            await processor.Delete(tree);
            await Drained(processor);
            Assert.False(Directory.Exists(tree.Path));
        }

        /// <summary>A UI thread that runs what is posted to it only when the test takes it.</summary>
        sealed class HeldContext : SynchronizationContext
        {
            public readonly BlockingCollection<(SendOrPostCallback work, object state)> Posted = new();
            /// <summary>
            /// Post only records the work; nothing runs until the test invokes it, which lets b
            /// arrive while a pass's end is still waiting for the UI thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => Posted.Add((d, state));
        }

        [Fact]
        public void QueueTakesWhatCameWhileAPassEnded()
        {
            var path = Make("Documents", "Queue");
            File.WriteAllText(Path.Combine(path, "a"), "a");
            File.WriteAllText(Path.Combine(path, "b"), "b");
            var folder = FileHandler.GetFolder(KnownFolders.DocumentsLibrary, "Queue");
            var (a, b) = (FileHandler.GetFile(folder, "a"), FileHandler.GetFile(folder, "b"));
            var processor = new BackgroundFileProcessor();
            var before = SynchronizationContext.Current;
            var ui = new HeldContext();
            // Installed on the test thread so that the queue's posts go to ui; the finally block
            // puts back the previous context for later tests.
            SynchronizationContext.SetSynchronizationContext(ui);
            try
            {
                // Not awaited, so the test can act while the pass for a is still in progress.
                processor.Delete(a);
                // the pass has ended and its end waits for the UI thread; b comes now
                Assert.True(ui.Posted.TryTake(out var ended, 10000));
                processor.Delete(b);
                // Running the held end of the pass only now; Remain reaching 0 and the folder
                // ending up empty show that b was still taken.
                ended.work(ended.state);
                Assert.True(SpinWait.SpinUntil(() => processor.Remain == 0, 10000));
            }
            finally { SynchronizationContext.SetSynchronizationContext(before); }
            Assert.Empty(Directory.GetFiles(path));
        }

        /// <summary>
        /// Polls Remain every 100 ms for up to about 10 seconds, then fails if work is still left.
        /// </summary>
        static async Task Drained(BackgroundFileProcessor processor)
        {
            for (var i = 0; i < 100 && processor.Remain > 0; i++)
                await Task.Delay(100);
            Assert.Equal(0, processor.Remain);
        }
    }
}
