// Stand-in for Windows.ApplicationModel and Windows.Management.Deployment: Package.Current is the
// running program (name and version of its assembly, its folder); PackageManager records each package
// it installs as STORAGE_ROOT/Packages/<FullName>/AppxManifest.xml, read from the .appx/.appxbundle.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        internal PackageId(string name, Version version, string fullName)
        {
            Name = name;
            Version = new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)Math.Max(0, version.Build), Revision = (ushort)Math.Max(0, version.Revision) };
            FullName = fullName;
        }

        public string Name { get; }
        public PackageVersion Version { get; }
        public string FullName { get; }
    }

    public sealed class Package
    {
        public static Package Current { get; } = new Package(Assembly.GetEntryAssembly().GetName(), AppContext.BaseDirectory);

        readonly XDocument manifest;

        Package(AssemblyName program, string folder)
        {
            // FullName here is Name_Version, and for installed packages it is their record
            // folder's name. A real full name also carries architecture, resource id and publisher
            // id.
            Id = new PackageId(program.Name, program.Version, $"{program.Name}_{program.Version}");
            InstalledLocation = new StorageFolder(folder);
        }

        /// <summary>An installed package, from its record.</summary>
        internal Package(string folder)
        {
            manifest = XDocument.Load(Path.Combine(folder, "AppxManifest.xml"));
            var identity = Identity(manifest);
            Id = new PackageId((string)identity.Attribute("Name"), Version.Parse((string)identity.Attribute("Version")), Path.GetFileName(folder));
            InstalledLocation = new StorageFolder(folder);
        }

        public PackageId Id { get; }
        public StorageFolder InstalledLocation { get; }

        /// <summary>
        /// Every Application element becomes an entry, whereas the real call skips apps hidden from
        /// the app list. The real app user model id also begins with the family name, not the full
        /// name.
        /// </summary>
        public IAsyncOperation<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync() => AsyncInfo.From<IReadOnlyList<AppListEntry>>(() =>
            Declared(manifest, "Application").Select(app => new AppListEntry($"{Id.FullName}!{app.Attribute("Id")?.Value}")).ToList());

        internal bool DeclaresProtocol(string scheme) => Declared(manifest, "Protocol").Any(p => (string)p.Attribute("Name") == scheme);

        internal static IEnumerable<XElement> Declared(XDocument manifest, string element) => manifest.Descendants().Where(e => e.Name.LocalName == element);
        internal static XElement Identity(XDocument manifest) =>
            Declared(manifest, "Identity").FirstOrDefault() ?? throw new InvalidDataException("The package manifest has no Identity.");
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class AppListEntry
    {
        readonly string appUserModelId;
        internal AppListEntry(string appUserModelId) { this.appUserModelId = appUserModelId; }

        /// <summary>The app can't run here: the launch is one line on standard output.</summary>
        public IAsyncOperation<bool> LaunchAsync() => AsyncInfo.From(() =>
        {
            Console.WriteLine($"Launched {appUserModelId}");
            return true;
        });
    }
}

namespace Windows.Management.Deployment
{
    [Flags]
    public enum DeploymentOptions : uint { None = 0, ForceApplicationShutdown = 1, DevelopmentMode = 2 }
    public enum DeploymentProgressState { Queued = 0, Processing = 1 }

    public struct DeploymentProgress
    {
        public DeploymentProgressState state;
        public uint percentage;
    }

    public sealed class DeploymentResult
    {
        internal DeploymentResult(Exception error)
        {
            ErrorText = error?.Message ?? "";
            ExtendedErrorCode = error;
            IsRegistered = error == null;
        }

        public string ErrorText { get; }
        public Exception ExtendedErrorCode { get; }
        public bool IsRegistered { get; }
    }

    public sealed class PackageManager
    {
        static string Installed => StorageRoot.Dir("Packages");

        public IEnumerable<Package> FindPackages() => Directory.GetDirectories(Installed).Order(StringComparer.Ordinal).Select(folder => new Package(folder)).ToList();

        /// <summary>
        /// deploymentOptions is ignored, so ForceApplicationShutdown and DevelopmentMode change
        /// nothing here, unlike in PackageManager.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions) =>
            Deploy(() =>
            {
                foreach (var uri in dependencyPackageUris.Append(packageUri))
                    Install(uri.LocalPath);
            });

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(string packageFullName) => Deploy(() =>
        {
            var folder = Path.Combine(Installed, packageFullName);
            StorageRoot.MustExist(Directory.Exists(folder), folder);
            Directory.Delete(folder, true);
        });

        static IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Deploy(Action work) =>
            AsyncInfo.Run<DeploymentResult, DeploymentProgress>((_, progress) =>
            {
                progress.Report(new DeploymentProgress { state = DeploymentProgressState.Queued, percentage = 0 });
                try { work(); }
                catch (Exception e) { return Task.FromResult(new DeploymentResult(e)); }
                progress.Report(new DeploymentProgress { state = DeploymentProgressState.Processing, percentage = 100 });
                return Task.FromResult(new DeploymentResult(null));
            });

        /// <summary>Records the package named by its manifest's Identity, in place of any other version of that name.</summary>
        static void Install(string package)
        {
            XDocument manifest;
            using (var zip = ZipFile.OpenRead(package))
            using (var stream = (zip.Entries.FirstOrDefault(e => e.Name is "AppxManifest.xml" or "AppxBundleManifest.xml")
                ?? throw new InvalidDataException($"{Path.GetFileName(package)} holds no package manifest.")).Open())
                manifest = XDocument.Load(stream);
            var identity = Package.Identity(manifest);
            var name = (string)identity.Attribute("Name");
            foreach (var other in Directory.GetDirectories(Installed, name + "_*"))
                Directory.Delete(other, true);
            manifest.Save(Path.Combine(Directory.CreateDirectory(Path.Combine(Installed, $"{name}_{identity.Attribute("Version")?.Value}")).FullName, "AppxManifest.xml"));
        }
    }
}
