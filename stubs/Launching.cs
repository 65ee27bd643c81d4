// Stand-in for Windows.System's launchers. The managed app can't run here: a URI launch prints one
// line naming what was launched, and succeeds only where an installed package's manifest declares a
// Protocol of the URI's scheme. The device's own programs (its OS updater) aren't here either: a
// ProcessLauncher run writes the command line it was given to StandardOutput and ends with exit code 0.
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Storage.Streams;

namespace Windows.System
{
    public sealed class LauncherOptions
    {
        public bool TreatAsUntrusted { get; set; }
    }

    public static class Launcher
    {
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri, LauncherOptions options) => AsyncInfo.From(() =>
        {
            var handler = new PackageManager().FindPackages().FirstOrDefault(p => p.DeclaresProtocol(uri.Scheme));
            if (handler != null)
                Console.WriteLine($"Launched {uri} in {handler.Id.FullName}");
            return handler != null;
        });
    }

    public sealed class ProcessLauncherOptions
    {
        public IOutputStream StandardOutput { get; set; }
    }

    public sealed class ProcessLauncherResult
    {
        public uint ExitCode { get; internal set; }
    }

    public static class ProcessLauncher
    {
        public static IAsyncOperation<ProcessLauncherResult> RunToCompletionAsync(string fileName, string args, ProcessLauncherOptions options) => AsyncInfo.From(() =>
        {
            (options?.StandardOutput as InMemoryRandomAccessStream)?.Write(Encoding.UTF8.GetBytes($"{fileName} {args}\n"));
            return new ProcessLauncherResult();
        });
    }
}
