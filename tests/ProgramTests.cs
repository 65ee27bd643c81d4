/*
 * Starts the built program as a separate process for each test, with drives, zips and installed
 * packages faked as folders and files under the fresh storage root. Each test sends key names to
 * its input and then checks what the program printed and which files it left behind. The stubs
 * print focus, selection and dialogs as text, so the expected strings follow the stubs' formats.
 * The helpers build package manifests and zips in memory before the process starts, or between two
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class ProgramTests : FreshStorage
    {
        /// <summary>
        /// Identity name used both in the fake manifests and in the installed package folder names
        /// ({App}_{version}).
        /// </summary>
        const string App = "Instrument.Miz21C";

        public ProgramTests()
        {
            // Every test starts with a LogBackup folder present;
            // InstallWithoutBackupWaitsThenOffersToForce deletes it to take the path where no
            // backup exists.
            Make("Documents", "LogBackup");
        }

        static string Manifest(string name, string version) =>
            $@"<Package xmlns=""http://schemas.microsoft.com/appx/manifest/foundation/windows10"" xmlns:uap=""http://schemas.microsoft.com/appx/manifest/uap/windows10"">
  <Identity Name=""{name}"" Version=""{version}"" />
  <Applications><Application Id=""App""><Extensions><uap:Extension Category=""windows.protocol""><uap:Protocol Name=""miz21c"" /></uap:Extension></Extensions></Application></Applications>
</Package>";

        /// <summary>
        /// Builds a zip in memory with one entry per (name, data) pair; an empty argument list
        /// gives an empty archive.
        /// </summary>
        static byte[] Zip(params (string name, byte[] data)[] entries)
        {
            var bytes = new MemoryStream();
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
                foreach (var (name, data) in entries)
                    using (var entry = zip.CreateEntry(name).Open())
                        entry.Write(data);
            // The ZipArchive must be disposed before ToArray, because disposing writes the central
            // directory; read any earlier, the bytes would not open as a zip.
            return bytes.ToArray();
        }

        /// <summary>
        /// A fake package is just a zip that holds an AppxManifest.xml carrying the given identity.
        /// </summary>
        static byte[] Appx(string name, string version) => Zip(("AppxManifest.xml", System.Text.Encoding.UTF8.GetBytes(Manifest(name, version))));

        /// <summary>An installer zip in the app's folder on a USB drive: the app's package and a dependency.</summary>
        void UpdateZip(string zip, string version) =>
            File.WriteAllBytes(Path.Combine(Make("RemovableDevices", "USB1", "MIZ-21C", "Updates"), zip),
                Zip(($"Miz21C_{version}_arm.appx", Appx(App, version)), ("Dependencies/Arm/Runtime.appx", Appx("Runtime.Framework", "1.0.0.0"))));

        string Installed(string version) => Path.Combine(Root, "Packages", $"{App}_{version}", "AppxManifest.xml");

        /// <summary>
        /// Fakes an installed version by writing its manifest where Installed looks for it.
        /// </summary>
        void Install(string version) => File.WriteAllText(Path.Combine(Make("Packages", $"{App}_{version}"), "AppxManifest.xml"), Manifest(App, version));

        [Fact]
        public void InstallPicksAZipAndInstallsItsPackage()
        {
            UpdateZip("Miz21C.zip", "2.1.0.0");
            using var papa = new PapaProcess(Root);
            papa.Key("F3");
            papa.Shows("> Miz21C.zip");
            papa.Key("F1");
            papa.Shows("Install succeeded");
            Assert.True(File.Exists(Installed("2.1.0.0")));
            Assert.True(File.Exists(Path.Combine(Root, "Packages", "Runtime.Framework_1.0.0.0", "AppxManifest.xml")));
        }

        [Fact]
        public void InstallOfCabsStagesEachThenCommits()
        {
            // Each cab is a single zero byte; the test looks only at how the program reports
            // staging and committing them.
            File.WriteAllBytes(Path.Combine(Make("RemovableDevices", "USB1", "MIZ-21C", "Updates"), "SystemUpdates.zip"), Zip(("Mama.cab", new byte[1]), ("Os.cab", new byte[1])));
            using var papa = new PapaProcess(Root);
            papa.Key("F3");
            papa.Shows("> SystemUpdates.zip");
            papa.Key("F1");
            papa.Shows("commit returned 0.");
            var output = papa.Output;
            Assert.Contains("Skipping Mama.cab", output);
            // Mama.cab is reported as skipped and is never passed to -stage, while Os.cab is
            // staged and the commit follows afterwards.
            Assert.DoesNotContain("-stage \"" + Path.Combine(Root, "TempState", "SwUpdate", "Mama.cab"), output);
            Assert.Matches(@"ApplyUpdate\.exe -stage "".*/TempState/SwUpdate/Os\.cab""\s+stage returned 0\.[\s\S]*ApplyUpdate\.exe -commit", output);
        }

        [Fact]
        public void InstallWithoutDriveOrZipSaysSo()
        {
            using var papa = new PapaProcess(Root);
            papa.Key("F3");
            papa.Shows("No USB drive found.");
            Make("RemovableDevices", "USB1", "MIZ-21C", "Updates");
            papa.Key("F3");
            papa.Shows("No zip files found in the MIZ-21C\\Updates folder.");
        }

        [Fact]
        public void KeysMoveTheFocusAndTheSelection()
        {
            UpdateZip("First.zip", "2.0.0.0");
            UpdateZip("Second.zip", "3.0.0.0");
            using var papa = new PapaProcess(Root);
            papa.Shows("focus: Launch");
            papa.Key("F5");
            papa.Key("F5");
            papa.Shows("focus: Install");
            papa.Key("F8");
            papa.Shows("[Install] [Cancel]");
            // ShowAsync prints a list item as "> name" when it is selected and as "  name"
            // otherwise, so this finds the zip that is not selected: with First.zip selected it
            // captures Second.zip. The order of the list is not fixed by the test, hence the
            // search.
            var other = Regex.Match(papa.Output, @"^  (\S+\.zip)$", RegexOptions.Multiline).Groups[1].Value;
            papa.Key("F6");
            papa.Shows("selected: " + other);
            papa.Key("F1");
            papa.Shows("Install succeeded");
            Assert.True(File.Exists(Installed(other == "First.zip" ? "2.0.0.0" : "3.0.0.0")));
            // Only the chosen version may be installed, so exactly one Instrument.Miz21C_* folder
            // must exist.
            Assert.Single(Directory.GetDirectories(Path.Combine(Root, "Packages"), App + "_*"));
        }

        [Fact]
        public void ResumingFollowsANewHomeRegion()
        {
            using var papa = new PapaProcess(Root);
            File.WriteAllText(Path.Combine(Root, "HomeGeographicRegion"), "FR");
            // SIGCONT reaches the program as Resuming through the Application stub; it is handled
            // asynchronously, so F3 is repeated until the French text shows.
            Process.Start("kill", new[] { "-CONT", papa.Id.ToString() }).WaitForExit();
            papa.PressUntil("F3", "Aucune clé USB trouvée.");
        }

        [Fact]
        public void UninstallAsksFirst()
        {
            Install("2.1.0.0");
            using var papa = new PapaProcess(Root);
            papa.Key("F2");
            papa.Shows("[Uninstall] [Cancel]");
            papa.Key("F3");
            // Two showings are awaited: the first from the F2 before, the second after F3 has
            // closed that dialog; the package must still be there afterwards.
            papa.PressUntil("F2", "Are you sure want to uninstall Instrument.Miz21C 2.1.0?", 2);
            Assert.True(File.Exists(Installed("2.1.0.0")));
            papa.Key("F1");
            papa.Shows("Uninstall succeeded");
            Assert.False(File.Exists(Installed("2.1.0.0")));
        }

        [Fact]
        public void LaunchStartsTheInstalledPackageOrSaysItFailed()
        {
            using (var papa = new PapaProcess(Root))
            {
                papa.Key("F1");
                papa.Shows("Failed to start MIZ-21C for manual.");
                papa.Shows("[Ok]");
            }
            Install("2.1.0.0");
            using (var papa = new PapaProcess(Root))
            {
                papa.Key("F1");
                papa.Shows($"Launched {App}_2.1.0.0!App");
            }
        }

        [Fact]
        public void StartUpLaunchesOnceThenReportsTheFailedStart()
        {
            Install("2.1.0.0");
            // LastRun.papa is given the program's own assembly version before the first start.
            File.WriteAllText(Path.Combine(Make("LocalState"), "LastRun.papa"), AssemblyName.GetAssemblyName(PapaProcess.Program).Version.ToString());
            using (var papa = new PapaProcess(Root))
                papa.Shows($"Launched {App}_2.1.0.0!App");
            // The time recorded by the first run must reappear in the failure message of the
            // second run.
            var started = File.ReadAllText(Path.Combine(Root, "Documents", "Miz21Startup.txt"));
            using (var papa = new PapaProcess(Root))
                papa.Shows($"MIZ-21C failed to start up at {started}. Launch it manually or reinstall.");
        }

        [Fact]
        public void InstallWithoutBackupWaitsThenOffersToForce()
        {
            Directory.Delete(Path.Combine(Root, "Documents", "LogBackup"));
            Install("2.0.0.0");
            UpdateZip("Miz21C.zip", "2.1.0.0");
            using var papa = new PapaProcess(Root);
            papa.Key("F3");
            papa.Shows("> Miz21C.zip");
            papa.Key("F1");
            papa.Shows("Waiting for backup to complete");
            // For 8 seconds the force dialog must not appear; Shows then allows up to 30 seconds
            // in all.
            Assert.False(papa.Shown("== Force Install ==", 8));
            papa.Shows("== Force Install ==");
            papa.Shows("[Continue] [Cancel]");
            Assert.True(File.Exists(Path.Combine(Root, "Documents", "create_miz21_backup.papa")));
        }
    }
}
