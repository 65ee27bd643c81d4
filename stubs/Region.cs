// Stand-in for the device's region and language settings: the home region lives in the file
// HomeGeographicRegion under STORAGE_ROOT (first read: the region of the machine's culture); the
// language override is kept in memory.
using System.Globalization;
using System.IO;
using Windows.Storage;

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        static string RegionFile => Path.Combine(StorageRoot.Root, "HomeGeographicRegion");

        public static string HomeGeographicRegion
        {
            get
            {
                if (!File.Exists(RegionFile))
                    TrySetHomeGeographicRegion(RegionInfo.CurrentRegion.TwoLetterISORegionName);
                return File.ReadAllText(RegionFile).Trim();
            }
        }

        public static bool TrySetHomeGeographicRegion(string region)
        {
            Directory.CreateDirectory(StorageRoot.Root);
            File.WriteAllText(RegionFile, region);
            return true;
        }
    }
}

namespace Windows.Globalization
{
    public static class ApplicationLanguages
    {
        public static string PrimaryLanguageOverride { get; set; } = "";
    }
}
