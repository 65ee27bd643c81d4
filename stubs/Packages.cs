// Stand-in for Windows.ApplicationModel: Package.Current is the running program (name and version
// of its assembly, its folder).
using System;
using System.Reflection;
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

        Package(AssemblyName program, string folder)
        {
            Id = new PackageId(program.Name, program.Version, $"{program.Name}_{program.Version}");
            InstalledLocation = new StorageFolder(folder);
        }

        public PackageId Id { get; }
        public StorageFolder InstalledLocation { get; }
    }
}
