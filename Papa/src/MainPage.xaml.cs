/*
 * Drives the single page of a tool that manages another installed package: it finds the package,
 * launches it on start-up, uninstalls it, and installs updates from zip files on a USB drive.
 * Every status message goes through the Outputter event, which AppendOutput writes to the Output
 * text block on the UI thread. ActiveDialog holds whichever ContentDialog is open. The
 * function-key handler reads it to send F1, F2 and F3 either to the page buttons or to that
 * dialog's buttons. Uninstall and most installs first wait for a backup through Backup.
 * Install_Click hands the chosen zip to PerformSoftwareUpdate, which unpacks it through ExtractZip
 * and then either stages .cab files with an external updater or registers .appx packages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MetroLog;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using static Utilities.Aapp;

#pragma warning disable CA1416 // Validate platform compatibility

namespace Papa
{
    public sealed partial class MainPage : INotifyPropertyChanged
    {                
        /// <summary>
        /// Set in the constructor to the most recently built page, so other code can reach the live
        /// instance.
        /// </summary>
        public static MainPage Me { get; private set; }
        /// <summary>
        /// The order here matters: the dictionary and the output handler are set up before Loaded
        /// can fire, because MainPage_Loaded may use both.
        /// </summary>
        public MainPage()
        {
            this.InitializeComponent();
            Me = this;
            // Caches the primary, secondary and close buttons of each dialog by its Name, so each
            // dialog's template is searched only once.
            btns = new Dictionary<string, (Button primary, Button secondary, Button close)>();
            // Outputter is a public field, so other code can raise it as well; AppendOutput turns
            // each message into text on screen.
            Outputter += AppendOutput;
            // Passes the UI dispatcher to the shared file processor that ExtractZip later uses to
            // delete old files.
            Utilities.FileHandler.Processor.Dispatcher = Dispatcher;
            Loaded += MainPage_Loaded;
            // Function keys are caught at the window level, so they work whatever control has
            // focus.
            Dispatcher.AcceleratorKeyActivated += Dispatcher_AcceleratorKeyActivated;
            // The language can change while the app is suspended, so it is checked again on
            // resume.
            Application.Current.Resuming += Current_Resuming;
        }
        #region Helper methods       
        private void Current_Resuming(object sender, object e)
        {
            RecheckLang();            
        }
        /// <summary>
        /// Runs InitFromGeo and compares Language before and after. A change raises PropertyChanged
        /// with an empty name, which tells XAML bindings to refresh every property, so all
        /// translated text is read again.
        /// </summary>
        private void RecheckLang()
        {
            var lang = Utilities.Aapp.Language;
            InitFromGeo();
            if (lang != Utilities.Aapp.Language) Notify(string.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is checked for null because no binding may have subscribed yet.
        /// </summary>
        private void Notify(string prop) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop)); }

        #region Button Mapping
        public bool X { get; } = true;

        private bool nb;
        /// <summary>
        /// Bound to control enablement. Install_Click and Kill_Click clear it during long work and
        /// set it again in their finally blocks.
        /// </summary>
        public bool NotBusy
        {
            get { return nb; }
            set { nb = value; Notify(nameof(NotBusy)); }
        }
        private ContentDialog dlg;
        private Dictionary<string, (Button primary, Button secondary, Button close)> btns;
        /// <summary>
        /// The buttons of the dialog that is open now; all three are null when no dialog is shown.
        /// The function-key handler invokes these.
        /// </summary>
        private (Button primary, Button secondary, Button close) b;
        /// <summary>
        /// Setting this only records which dialog is open; callers still call ShowAsync themselves,
        /// and must set it back to null when the dialog closes so that the function keys return to
        /// the page buttons.
        /// </summary>
        public ContentDialog ActiveDialog
        {
            get { return dlg; }
            set
            {
                dlg = value;
                // Dialogs are keyed by Name, so two dialogs with the same name would share one
                // cached button set.
                if (dlg == null)
                    b = (null, null, null);
                else if (!btns.TryGetValue(dlg.Name, out b))
                {
                    // the dialog is set before it is shown, so its template, where the buttons are, is loaded first
                    dlg.ApplyTemplate();
                    // Finds the buttons by their template part names. If a part is missing, the
                    // cast yields null, and the key handler checks for null before it invokes a
                    // button.
                    b = (FindNamedChild(dlg, "PrimaryButton") as Button,
                                 FindNamedChild(dlg, "SecondaryButton") as Button,
                                 FindNamedChild(dlg, "CloseButton") as Button);
                    // Cached only on the first lookup; after that TryGetValue fills b directly.
                    btns.Add(dlg.Name, b);
                }
                // Every property derived from dlg is notified, because none of them has its own
                // backing field.
                Notify(nameof(ActiveDialog));
                Notify(nameof(IsNoDialogShowing));
                Notify(nameof(IsDialogShowing));
                Notify(nameof(PrimaryText));
                Notify(nameof(SecondaryText));
                Notify(nameof(CloseText));
                Notify(nameof(HasPrimary));
                Notify(nameof(HasSecondary));
                Notify(nameof(HasClose));
            }
        }
        public bool IsNoDialogShowing => dlg == null;
        public bool IsDialogShowing => dlg != null;
        public string PrimaryText => dlg?.PrimaryButtonText;
        public string SecondaryText => dlg?.SecondaryButtonText;
        public string CloseText => dlg?.CloseButtonText;
        /// <summary>
        /// A button counts as present only when its text is non-empty. Callers hide a button by
        /// setting its text to "".
        /// </summary>
        public bool HasPrimary => !string.IsNullOrEmpty(PrimaryText);
        public bool HasSecondary => !string.IsNullOrEmpty(SecondaryText);
        public bool HasClose => !string.IsNullOrEmpty(CloseText);

        ILogger Log = LogManagerFactory.DefaultLogManager.GetLogger<MainPage>();

        #endregion
        /// <summary>
        /// Loaded can fire more than once, for example after the page is re-parented, and the
        /// start-up logic must run only once.
        /// </summary>
        private bool been_here;
        private bool OldVersionInstalled()
        {
            if (CurrentInstall == null) return false;
            var ver = CurrentInstall.Id.Version;
            if (ver.Major == 1 && ver.Minor == 0 && ver.Build <= 5) return true;
            // In the 99.99 line, any build below 4 matches, and build 4 matches only with a
            // revision below 85.
            if (ver.Major == 99 && ver.Minor == 99)
                if (ver.Build < 4 || ((ver.Build == 4) && (ver.Revision < 85)))
                    return true;
            return false;
        }
        /// <summary>
        /// The start-up sequence. It skips the launch on the first run of a new version of this
        /// page, reports a start-up that did not finish, and otherwise launches the installed app,
        /// either directly or after a short dialog.
        /// </summary>
        private async void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!been_here)
            {
                been_here = true;
                if (CurrentInstall != null)
                {
                    try
                    {
                        // OpenIfExists creates an empty file on the first run, so was becomes ""
                        // and never equals now, which sends the first run down the early-return
                        // branch.
                        var lastrun = await ApplicationData.Current.LocalFolder.CreateFileAsync("LastRun.papa", CreationCollisionOption.OpenIfExists);
                        var was = await FileIO.ReadTextAsync(lastrun);
                        var now = VersionString(Package.Current.Id.Version, true);
                        Log.Info($"{was}, {now}");
                        // When the stored version differs, which happens on the first run or after
                        // this page is updated, the new version is saved and nothing is launched
                        // this time. Any exception here is swallowed and the start-up continues.
                        if (now != was)
                        {
                            await FileIO.WriteTextAsync(lastrun, now);
                            return;
                        }
                        lastrun = null;
                    }
                    catch { }

                    // The marker-file check runs only for installs outside the ranges in
                    // OldVersionInstalled.
                    if (!OldVersionInstalled())
                    {                        
                        var failed = 0;
                        try
                        {
                            // FailIfExists makes the creation throw when the marker file is
                            // already there from an earlier start, and that throw is what sets
                            // failed.
                            var sd = await KnownFolders.DocumentsLibrary.CreateFileAsync(@"Miz21Startup.txt", CreationCollisionOption.FailIfExists);

                            // The "u" format always ends in Z, but DateTime.Now is local time, so
                            // the Z is removed to keep the stamp from claiming UTC.
                            var dt = DateTime.Now.ToString("u");
                            if (dt.EndsWith("Z"))
                                dt = dt.Remove(dt.Length - 1);

                            await FileIO.WriteTextAsync(sd, dt);
                        }
                        catch
                        {
                            failed = 1;
                        }
                        // The marker still exists, so its stored time is reported and no launch is
                        // attempted. If it cannot be read, only a log entry is written.
                        if (failed == 1)
                        {
                            try
                            {
                                var sd = await KnownFolders.DocumentsLibrary.GetFileAsync(@"Miz21Startup.txt");
                                var st = await FileIO.ReadTextAsync(sd);
                                Outputter(this, string.Format(Translate("MIZ-21C failed to start up at {0}. Launch it manually or reinstall."), st));

                                return;
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Not sure what might go wrong here", ex);
                                return;
                            }
                        }
                    }

                    var launch = false;

                    // Major versions below 50 that are not old launch without asking. For example,
                    // 1.0.6 launches directly, while 99.99.5 and 1.0.5 show the Launcher dialog.
                    if (CurrentInstall.Id.Version.Major < 50 && !OldVersionInstalled())
                    {
                        launch = true;
                    }
                    else
                    {
                        // ActiveDialog is set before ShowAsync so that F1, F2 and F3 go to the
                        // dialog's buttons while it is open.
                        ActiveDialog = Launcher;
                        var cdr = Launcher.ShowAsync();
                        var cdt = cdr.AsTask();
                        // The dialog is raced against a 5000 ms delay. If the user answers first,
                        // only the primary button launches the app.
                        if (await Task.WhenAny(cdt, Task.Delay(5000)) == cdt)
                        {
                            launch = (await cdr) == ContentDialogResult.Primary;
                        }
                        else
                        {
                            // If nobody answers within five seconds, the app launches anyway and
                            // the still-open dialog is cancelled, which closes it.
                            launch = true;
                            cdr.Cancel();
                        }
                        ActiveDialog = null;
                    }

                    // Switch_Click takes null arguments, because it uses neither of them.
                    if (launch)
                        Switch_Click(null, null);
                }
            }
        }
        #endregion
        #region Bound stuff
        public static string VersionString(PackageVersion pversion, bool with_revision)
        {
            if (with_revision) return string.Format("{0}.{1}.{2}.{3}", pversion.Major, pversion.Minor, pversion.Build, pversion.Revision);
            else return string.Format("{0}.{1}.{2}", pversion.Major, pversion.Minor, pversion.Build);
        }
        public string PapaVersion
        {
            get
            {
                var ver = Package.Current.Id.Version;
                return Translate("Version Manager") + ": " + VersionString(ver, true);
            }
        }
        private Package ci;
        public Package CurrentInstall
        {
            get { return ci; }
            // MizVersion and Deets are computed from this value, so their names are notified here
            // as well.
            private set { ci = value; Notify("CurrentInstall"); Notify("MizVersion"); Notify("Deets"); }
        }
        public string MizVersion
        {
            get
            {
                if (CurrentInstall == null) return null;
                return $"{CurrentInstall.Id.Name} {VersionString(CurrentInstall.Id.Version, false)}";
            }
        }
        /// <summary>
        /// Shows the not-installed text when nothing is found; otherwise it fills MizVersion into
        /// the translated "{0} installed" pattern.
        /// </summary>
        public string Deets => CurrentInstall is null ? Translate("MIZ-21C software not installed") : string.Format(Translate("{0} installed"), MizVersion);
        /// <summary>
        /// The single route for status text. Most calls invoke it directly without a null check,
        /// which relies on the constructor's subscription.
        /// </summary>
        public EventHandler<string> Outputter;

        #endregion
        #region Navigation Handling
        /// <summary>
        /// The install is looked up before the language check, so the first binding refresh already
        /// sees the current package.
        /// </summary>
        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            FindCurrentVersion();
            RecheckLang();
            base.OnNavigatedTo(e);
        }
        #endregion
        #region Incoming action
        /// <summary>
        /// Completes synchronously. The arguments are not read; it only refreshes the language and
        /// makes the page usable again.
        /// </summary>
        internal Task HandleMsgAsync(string arguments)
        {
            RecheckLang();
            NotBusy = true;
            
            return Task.CompletedTask;
        }
        #endregion
        /// <summary>
        /// Any failure is reported and leaves CurrentInstall null, so later code treats the app as
        /// not installed.
        /// </summary>
        private void FindCurrentVersion()
        {
            try
            {
                var pm = new PackageManager();
                // Takes the first package whose upper-cased name contains the filter text. If
                // several match, the order FindPackages returns decides which one is picked.
                CurrentInstall = (from p in pm.FindPackages()
                                  where p.Id.Name.ToUpper().Contains("MIZ21C")
                                  select p).FirstOrDefault();                
            }
            catch (Exception ex)
            {
                Outputter(this, string.Format(Translate("Unknown issue looking for MIZ-21C install - {0}"), ex));
                CurrentInstall = null;
            }
        }
        /// <summary>
        /// Lets the user pick an update zip from the Updates folder on a USB drive, ensures a
        /// backup unless the zip is a system, management or driver package, and then installs it.
        /// </summary>
        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NotBusy = false;
                Progress.Text = "";
                Output.Text = "";
                // A missing USB root is reported and the method returns early. The finally block
                // still sets NotBusy, but the progress reset and version refresh after it are
                // skipped.
                var usb = await Utilities.FileHandler.GetUSBRootAsync();
                if (usb == null)
                {
                    Outputter(this, Translate("No USB drive found."));
                    return;
                }
                var updates = await usb.GetFolderAsync("Updates");
                // The newest zip by creation date comes first and is preselected, so pressing the
                // primary button at once installs the latest one. A missing Updates folder throws
                // and is reported by the catch below.
                var zips = (from f in await updates.GetFilesAsync()
                            where f.Name.EndsWith(".zip")
                            orderby f.DateCreated descending
                            select f.Name).ToList();
                if (zips.Count == 0)
                {
                    Outputter(this, Translate("No zip files found in the MIZ-21C\\Updates folder."));
                    return;
                }
                // The list is filled before the picker opens, and the F4 and F6 keys move the
                // selection inside it.
                Installers.ItemsSource = zips;
                Installers.SelectedIndex = 0;
                ActiveDialog = InstallPicker;
                
                var picked = await InstallPicker.ShowAsync();
                ActiveDialog = null;
                // Closing or cancelling the picker, or clearing its selection, ends the method
                // without changes.
                if (picked != ContentDialogResult.Primary || Installers.SelectedItem == null) return;

                var doit = true;
                var zipname = (string)Installers.SelectedItem;
                // Zips whose names contain SystemUpdates, Management or Drivers skip the backup
                // check. So does any zip when the app is not installed, because there is nothing
                // to back up.
                if (!zipname.Contains("SystemUpdates") && !zipname.Contains("Management") && !zipname.Contains("Drivers")
                    && CurrentInstall != null)
                {
                    try
                    {
                        await KnownFolders.DocumentsLibrary.GetFolderAsync("LogBackup");
                    }
                    catch
                    {
                        doit = false;
                    }
                }
                // doit is false only when the LogBackup folder is missing. Backup then asks for
                // one and, if it still fails, lets the user choose to force the install.
                if (!doit)
                    doit = await Backup(Translate("Force Install"),
    Translate("Tried and failed to create a backup.\nDo you want to try to force the install?\nIf you continue, you may lose your calibration, logs and any unsaved techniques."));
                // Builds the full path from the folder's path, because ZipFile in ExtractZip works
                // with file paths rather than StorageFile objects.
                if (doit) await PerformSoftwareUpdate(Path.Combine(updates.Path, zipname));
                updates = null;
                zipname = null;
            }
            catch (Exception ex)
            {
                // Exceptions end up here as full text in the output, not as a dialog.
                Outputter(this, ex.ToString());
            }
            finally { NotBusy = true; }
            // Runs only when the try block finishes without an early return, and refreshes
            // CurrentInstall so the shown version matches the result.
            Progress.Text = "";
            FindCurrentVersion();
        }
        /// <summary>
        /// Asks for a backup by creating a request file in Documents and polls until that file
        /// disappears or ten seconds pass. It returns true if a LogBackup folder exists afterwards;
        /// otherwise it shows a Continue/Cancel dialog with the given title and text, and returns
        /// true only on Continue.
        /// </summary>
        private async Task<bool> Backup(string title, string content)
        {
            // OpenIfExists keeps an earlier request file rather than failing. Whatever processes
            // the request is expected to delete this file.
            await KnownFolders.DocumentsLibrary.CreateFileAsync("create_miz21_backup.papa", CreationCollisionOption.OpenIfExists);
            Outputter?.Invoke(null, Translate("Waiting for backup to complete"));
            var sw = new Stopwatch();
            sw.Start();
            Outputter?.Invoke(null, ".");
            await Task.Delay(750);
            Outputter?.Invoke(null, ".");
            // Each loop waits 250 ms, so after the first 750 ms the file is checked about four
            // times a second, each check adding dots to the output.
            while (true)
            {                    
                Outputter?.Invoke(null, ".");
                await Task.Delay(250);
                try
                {
                    await KnownFolders.DocumentsLibrary.GetFileAsync("create_miz21_backup.papa");                        
                }
                catch (FileNotFoundException)
                {
                    // A missing file ends the wait. Other errors are printed and the polling goes
                    // on.
                    break;
                }
                catch (Exception ex)
                {
                    Outputter?.Invoke(null, ex.ToString());
                }
                // The limit is checked after each check that finds the file, so the wait stops a
                // little after 10000 ms even if the file is never removed.
                if (sw.ElapsedMilliseconds > 10000) break;
                Outputter?.Invoke(null, ".");
            }
            Outputter?.Invoke(null, "\n");
            // Success is judged only by the LogBackup folder existing, not by whether the request
            // file was consumed.
            try
            {
                await KnownFolders.DocumentsLibrary.GetFolderAsync("LogBackup");
                return true;
            }
            catch { }
            // MiscDialog is shared by several methods, so every text is set each time. An empty
            // close text hides that button.
            MiscDialog.Content = content;
            MiscDialog.Title = title;
            MiscDialog.PrimaryButtonText = Translate("Continue");
            MiscDialog.SecondaryButtonText = Translate("Cancel");
            MiscDialog.CloseButtonText = "";
            ActiveDialog = MiscDialog;
            var result = await MiscDialog.ShowAsync();
            ActiveDialog = null;
            if (result == ContentDialogResult.Primary)
                return true;
            return false;
        }

        /// <summary>
        /// Launches the installed app through its URI scheme with page as the host part. It returns
        /// false on failure or on an exception, and shows an OK-only dialog when the launch reports
        /// false.
        /// </summary>
        private async Task<bool> LaunchMiz21Async(string page)
        {
            try
            {
                var r = await Windows.System.Launcher.LaunchUriAsync(new Uri($@"miz21c://{page}"),
                                new LauncherOptions() { TreatAsUntrusted = false });
                if (!r)
                {
                    MiscDialog.Content = string.Format(Translate("Failed to start MIZ-21C for {0}."), page);
                    // Empty primary and secondary text hides both buttons, so only the OK close
                    // button remains, and F2 can press it.
                    MiscDialog.PrimaryButtonText = "";
                    MiscDialog.SecondaryButtonText = "";
                    MiscDialog.CloseButtonText = Translate("Ok");
                    ActiveDialog = MiscDialog;
                    await MiscDialog.ShowAsync();
                    ActiveDialog = null;
                }
                return r;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers launching the installed package's first app list entry. If nothing is installed,
        /// the list is empty or the launch throws, it falls back to the "manual" URI.
        /// </summary>
        private async void Switch_Click(object sender, RoutedEventArgs e)
        {
            Progress.Text = "";
            Output.Text = "";
            if (CurrentInstall != null)
            {
                try
                {
                    // First() throws on an empty list, and the catch below turns that into the URI
                    // fallback.
                    var rl = await CurrentInstall.GetAppListEntriesAsync();
                    await rl.First().LaunchAsync();
                    return;
                }
                catch { }
            }
            await LaunchMiz21Async("manual");
        }
        /// <summary>
        /// Uninstalls the found package after a backup and a confirmation. Progress shows in
        /// Progress, and the result is written to the output.
        /// </summary>
        private async void Kill_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NotBusy = false;
                // Looks the package up again once before giving up, in case it was installed since
                // the last check.
                if (CurrentInstall == null)
                {
                    FindCurrentVersion();
                    if (CurrentInstall == null) return;
                }
                Progress.Text = "";
                Output.Text = ""; 
                // The name is inverted: this is true when the LogBackup folder already exists, and
                // it becomes false only when the folder is missing.
                var nobackup = true;
                try
                {
                    await KnownFolders.DocumentsLibrary.GetFolderAsync("LogBackup");
                }
                catch
                {
                    nobackup = false;
                }
                if (!nobackup)
                    nobackup = await Backup(Translate("Force Uninstall"),
                        Translate("Tried and failed to create a backup.\nDo you want to force the uninstall?\nIf you continue, you may lose your calibration, logs and any unsaved techniques."));
                // Without a backup and without consent to force, nothing happens and no
                // confirmation is shown.
                if (nobackup)
                {
                    MiscDialog.Content = string.Format(Translate("Are you sure want to uninstall {0}?"), MizVersion);
                    MiscDialog.Title = Translate("Uninstall MIZ-21C");
                    MiscDialog.PrimaryButtonText = Translate("Uninstall");
                    MiscDialog.SecondaryButtonText = Translate("Cancel");
                    MiscDialog.CloseButtonText = "";
                    ActiveDialog = MiscDialog;
                    var answer = await MiscDialog.ShowAsync();
                    ActiveDialog = null;
                    if (answer != ContentDialogResult.Primary) return;

                    // DeploymentProgress percentage and state are shown as text; the state name is
                    // passed through Translate.
                    var pm = new PackageManager();
                    var prog = new Progress<DeploymentProgress>();
                    // Progress events may arrive off the UI thread, so the text is set through the
                    // dispatcher.
                    prog.ProgressChanged += async (obj, p) =>
                    {
                        await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                        {
                            Progress.Text = $"{p.percentage}% - {Translate(p.state.ToString())}";
                        });
                    };
                    // Removes by full name, which names the exact installed version.
                    var r = await pm.RemovePackageAsync(CurrentInstall.Id.FullName).AsTask(prog);
                    // Failure is judged by non-empty ErrorText, and the extended error code is
                    // shown next to it.
                    if (!string.IsNullOrEmpty(r.ErrorText))
                        Outputter(this, string.Format(Translate("Failed to uninstall. {0} - {1}"), r.ErrorText, r.ExtendedErrorCode));
                    else Outputter(this, Translate("Uninstall succeeded"));
                }
            }
            catch (Exception ex)
            {
                Outputter(this, ex.ToString());
            }
            finally
            {
                NotBusy = true;
            }
            // Runs after the finally block, except after the early returns above, so the page
            // shows whether the package is still there.
            FindCurrentVersion();
            Progress.Text = "";
        }
        /// <summary>
        /// Empties the SwUpdate folder under the temporary app data and extracts the zip into it on
        /// a worker thread. It returns that folder.
        /// </summary>
        public async Task<StorageFolder> ExtractZip(string zip)
        {
            Outputter(this, string.Format(Translate("Un-zipping {0}.\n"), zip));
            var temp_dir = await Utilities.FileHandler.GetFolderAsync(ApplicationData.Current.TemporaryFolder, "SwUpdate");
            // clear it out
            var olds = await temp_dir.GetItemsAsync();
            // Old items are only queued here; Kickoff starts the processor, and the loop polls
            // every 250 ms until Remain reaches zero. Extraction must wait for this, because
            // leftover files would clash with files from the new zip.
            foreach (var old in olds)
                await Utilities.FileHandler.Processor.Delete(old, false, false, false);
            Utilities.FileHandler.Processor.Kickoff();
            while (Utilities.FileHandler.Processor.Remain > 0)
                await Task.Delay(250);
            // unzip it
            await Task.Run(() =>
            {                
                // ExtractToDirectory throws if a file from the zip already exists, which is why
                // the folder is emptied first. That exception reaches the caller's catch.
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, temp_dir.Path);                
            });
            return temp_dir;
        }
        /// <summary>
        /// Chooses the install path by what the zip holds. If any top-level item ends in .cab, each
        /// cab is staged and then committed with ApplyUpdate.exe. Otherwise every top-level .appx
        /// or .appxbundle is installed with the .appx files from Dependencies\Arm as dependencies.
        /// </summary>
        public async Task PerformSoftwareUpdate(string zip)
        {
            try
            {
                var temp_dir = await ExtractZip(zip);
                var names = await temp_dir.GetItemsAsync();
                // Cab files take priority: once any are found, the goto skips the appx path
                // entirely.
                if (names.Any((f) => f.Name.EndsWith(".cab", StringComparison.OrdinalIgnoreCase)))
                {
                    Outputter(this, $"\n{Translate("Staging update.")}\n");
                    // The updater writes its standard output into this in-memory stream, and the
                    // DataReader reads new bytes from it while the process runs.
                    using (var ms = new InMemoryRandomAccessStream())
                    {
                        var opt = new Windows.System.ProcessLauncherOptions
                        {
                            StandardOutput = ms
                        };
                        var app = @"c:\windows\system32\ApplyUpdate.exe";

                        IAsyncOperation<ProcessLauncherResult> process = null;
                        ProcessLauncherResult result = null;

                        // InputStreamOptions.Partial lets LoadAsync return with whatever bytes are
                        // there instead of waiting for the full count.
                        using (var stream = ms.GetInputStreamAt(0))
                        using (var dr = new DataReader(stream) { InputStreamOptions = InputStreamOptions.Partial })
                        {
                            var last_size = 0UL;
                            // Every cab is staged in turn with its own process, before a single
                            // commit runs for all of them.
                            foreach (var f in names.Where((item) => item.Name.EndsWith(".cab", StringComparison.OrdinalIgnoreCase)))
                            {
                                // A cab whose name contains "Mama" is skipped unless some item in
                                // the zip has "Papa" in its name.
                                if (f.Name.Contains("Mama")
                                    && !names.Any((item) => item.Name.Contains("Papa")))
                                {
                                    Outputter(this, string.Format(Translate("Skipping {0}"), f.Name));
                                    continue;
                                }
                                // The path is quoted because temporary folder paths can contain
                                // spaces.
                                var args = $"-stage \"{f.Path}\"";
                                Outputter(this, args);
                                process = ProcessLauncher.RunToCompletionAsync(app, args, opt);
                                last_size = 0;
                                // Polls every 100 ms while the process runs, reading only the
                                // bytes added since last_size so that each line is printed once.
                                do
                                {
                                    await Task.Delay(100);
                                    if (ms.Size > last_size)
                                    {
                                        var dlr = await dr.LoadAsync((uint)(ms.Size - last_size));
                                        if (dlr > 0)
                                        {
                                            var output = dr.ReadString(dlr);
                                            last_size += dlr;
                                            Outputter(this, output);
                                        }
                                    }

                                } while (process.Status == AsyncStatus.Started);
                                // Output written between the last poll and the exit is read after
                                // the await, so the end of the log is not lost.
                                result = await process;
                                if (ms.Size > last_size)
                                {
                                    var dlr = await dr.LoadAsync((uint)(ms.Size - last_size));
                                    if (dlr > 0)
                                    {
                                        var output = dr.ReadString(dlr);
                                        last_size += dlr;
                                        Outputter(this, output);
                                    }
                                }
                                Outputter(this, string.Format(Translate("stage returned {0}."), result.ExitCode));
                            }
                            // The commit runs after all cabs are staged, and the text tells the
                            // user the device restarts on its own.
                            Outputter(this, $"\n{Translate("Restart will happen automatically when complete.")}\n\n");
                            process = ProcessLauncher.RunToCompletionAsync(app, "-commit", opt);
                            last_size = 0;
                            do
                            {
                                await Task.Delay(100);
                                if (ms.Size > last_size)
                                {
                                    var dlr = await dr.LoadAsync((uint)(ms.Size - last_size));
                                    if (dlr > 0)
                                    {
                                        var output = dr.ReadString(dlr);
                                        last_size += dlr;
                                        Outputter(this, output);
                                    }
                                }

                            } while (process.Status == AsyncStatus.Started);
                            result = await process;
                            if (ms.Size > last_size)
                            {
                                var dlr = await dr.LoadAsync((uint)(ms.Size - last_size));
                                if (dlr > 0)
                                {
                                    var output = dr.ReadString(dlr);
                                    last_size += dlr;
                                    Outputter(this, output);
                                }
                            }
                            Outputter(this, string.Format(Translate("commit returned {0}."), result.ExitCode));
                        }
                    }
                    // Jumps past the appx path to the shared cleanup.
                    goto DONE;
                }

                // look for manual update
                var deps = await (await (await temp_dir.GetFolderAsync("Dependencies")).GetFolderAsync("Arm")).GetFilesAsync();
                // The query is deferred and uses the list already fetched, so both the message and
                // AddPackageAsync see the same dependency URIs. A missing Dependencies or Arm
                // folder throws and ends up in the outer catch.
                var update = from f in deps
                             where f.Name.EndsWith(".appx")
                             select new Uri(f.Path);
                var count = 0;
                foreach (var item in names)
                {
                    // Only top-level packages count. count stays 0 when none exist, which triggers
                    // the message at the end.
                    if (!item.Name.EndsWith(".appx", StringComparison.OrdinalIgnoreCase)
                        && !item.Name.EndsWith(".appxbundle", StringComparison.OrdinalIgnoreCase)) continue;
                    count++;

                    var pm = new PackageManager();

                    var uri = new Uri(Path.Combine(temp_dir.Path, item.Name));

                    Outputter(this,
                        $"{string.Format(Translate("Installing {0} with dependencies:"), item.Name)}\n\t" + String.Join("\n\t", from u in update select u.Segments.LastOrDefault()));
                    using (var cts = new CancellationTokenSource())
                    {
                        try
                        {
                            // wait 60s for install
                            cts.CancelAfter(TimeSpan.FromSeconds(60));
                            // Progress is marshalled to the UI thread the same way as in
                            // Kill_Click.
                            var prog = new Progress<DeploymentProgress>();
                            prog.ProgressChanged += async (obj, p) =>
                            {
                                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                {
                                    Progress.Text = $"{p.percentage}% - {Translate(p.state.ToString())}";
                                });
                            };
                            // ForceApplicationShutdown closes the running app being updated. The
                            // token cancels only the wait after 60 seconds, not the deployment
                            // itself.
                            var r = await pm.AddPackageAsync(uri, update, DeploymentOptions.ForceApplicationShutdown).AsTask(cts.Token, prog);
                            // Success is judged by IsRegistered, unlike the uninstall path, which
                            // checks ErrorText.
                            if (!r.IsRegistered)
                                Outputter(this, string.Format(Translate("Failed to install. {0} - {1}"), r.ErrorText, r.ExtendedErrorCode));
                            else
                            {
                                Outputter(this, $"\n{Translate("Install succeeded")}");
                            }                            
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation only stopped the wait, so the install may still finish
                            // on its own.
                            Outputter(this, Translate("Install timed out, but may have succeeded."));
                        }
                        catch (Exception ex)
                        {
                            Outputter(this, string.Format(Translate("Failed to install. {0} - {1}"), ex.Message, ex.HResult));
                        }
                    }
                }
                // Shown only when the zip held neither cab files nor top-level packages.
                if (count == 0) Outputter(this, Translate("No .appx, .appxbundle, or .cab files found in zip installer"));
                DONE:
                temp_dir = null;
                names = null;
            }
            catch (Exception ex)
            {
                Outputter(this, Translate("Failed to install update"));
                Outputter(this, ex.ToString());
            }            
        }
        /// <summary>
        /// Runs on the UI dispatcher because messages come from many threads.
        /// </summary>
        private async void AppendOutput(object sender, string e)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                // One-character messages, such as Backup's dots, are appended without a newline so
                // they form a single line. Everything else ends with a newline, and an empty
                // message becomes a blank line.
                if (e.Length != 1)
                    Output.Text += $"{e}\n";
                else
                    Output.Text += $"{e}";
                // Scrolls to the full extent height so the newest text is always visible.
                scrolly.ChangeView(0.0f, scrolly.ExtentHeight, 1.0f);
            });
        }
        /// <summary>
        /// Handles key-up only, so each press acts once, including presses with Alt. F1, F2 and F3
        /// are the launch, uninstall and install buttons when no dialog is open, and the primary,
        /// close and secondary buttons of the open dialog otherwise. F5 and F7 move focus, F4 and
        /// F6 move the list selection, and F8 presses the focused button.
        /// </summary>
        private void Dispatcher_AcceleratorKeyActivated(CoreDispatcher sender, AcceleratorKeyEventArgs args)
        {
            if (args.EventType == CoreAcceleratorKeyEventType.KeyUp || args.EventType == CoreAcceleratorKeyEventType.SystemKeyUp)
            {
                // Marked handled first; only keys that fall through the switch are released at the
                // end.
                args.Handled = true;
                switch (args.VirtualKey)
                {
                    case VirtualKey.F1:
                        // The dialog's button is invoked only if it was found and its text is
                        // non-empty, that is, visible. Otherwise the key does nothing.
                        if (IsNoDialogShowing)
                        {
                            Switch_Click(null, null);
                            return;
                        }
                        else if (b.primary != null && !string.IsNullOrEmpty(PrimaryText))
                        {
                            new ButtonAutomationPeer(b.primary).Invoke();
                            return;
                        }
                        return;
                    case VirtualKey.F2:
                        if (IsNoDialogShowing)
                        {
                            Kill_Click(null, null);
                            return;
                        }
                        else if (b.close != null && !string.IsNullOrEmpty(CloseText))
                        {
                            new ButtonAutomationPeer(b.close).Invoke();
                            return;
                        }
                        return;
                    case VirtualKey.F3:
                        if (IsNoDialogShowing)
                        {
                            Install_Click(null, null);
                            return;
                        }
                        else if (b.secondary != null && !string.IsNullOrEmpty(SecondaryText))
                        {
                            new ButtonAutomationPeer(b.secondary).Invoke();
                            return;
                        }
                        return;
                    // Works only when a list item has focus; F6 moves down and F4 moves up.
                    case VirtualKey.F4:
                    case VirtualKey.F6:
                        if (FocusManager.GetFocusedElement() is ListBoxItem lbi)
                        {
                            var index = Installers.Items.IndexOf(lbi.DataContext);
                            index += (args.VirtualKey == VirtualKey.F6 ? 1 : -1);
                            // Clamps to the list bounds. For example, in a list of 3 items, F6 on
                            // index 2 stays at 2 and F4 on index 0 stays at 0.
                            index = Math.Max(0, Math.Min(Installers.Items.Count - 1, index));
                            var itm = Installers.ContainerFromIndex(index) as ListBoxItem;
                            itm.IsSelected = true;
                        }
                        return;

                    case VirtualKey.F7:
                        // F7 moves focus backward and F5 forward in tab order.
                        FocusManager.TryMoveFocus(FocusNavigationDirection.Previous);
                        return;
                    case VirtualKey.F5:
                        FocusManager.TryMoveFocus(FocusNavigationDirection.Next);
                        return;
                    case VirtualKey.F8:
                        // Uses the automation peer so the press runs the button's Click handler
                        // just like a real click.
                        if (FocusManager.GetFocusedElement() is Button btn)
                        {
                            new ButtonAutomationPeer(btn).Invoke();
                            return;
                        }
                        return;
                    // F9, F10 and other keys reach the line after the switch and are left
                    // unhandled.
                    case VirtualKey.F9:
                        break;
                    case VirtualKey.F10:
                        break;
                    default:
                        break;
                }
                args.Handled = false;
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree that returns the first FrameworkElement with the
        /// given Name, or null. Each child is checked before its own children are searched.
        /// </summary>
        public static FrameworkElement FindNamedChild(FrameworkElement rootElement, string childName)
        {
            int count = VisualTreeHelper.GetChildrenCount(rootElement);
            for (int i = 0; i < count; i++)
            {
                FrameworkElement element = VisualTreeHelper.GetChild(rootElement, i) as FrameworkElement;
                // Children that are not FrameworkElements cannot match, because only
                // FrameworkElement has Name.
                if (element != null && element.Name == childName)
                    return element;

                // A match deeper in an earlier child wins over a later sibling with the same name.
                FrameworkElement result = FindNamedChild(element, childName);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
