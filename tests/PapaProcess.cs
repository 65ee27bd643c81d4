using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The built program, started as a user would, with STORAGE_ROOT at the test's folder: keys go to its input, its output is read.</summary>
    sealed class PapaProcess : IDisposable
    {
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory)));
        internal static readonly string Program = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Papa", "bin", Configuration, "net10.0", "Papa.dll"));

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public PapaProcess(string root)
        {
            var start = new ProcessStartInfo("dotnet", new[] { Program }) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["STORAGE_ROOT"] = root;
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Shows("[Launch] [Uninstall] [Install]");
        }

        public int Id => process.Id;

        public string Output { get { lock (output) return output.ToString(); } }

        public void Key(string key) => process.StandardInput.WriteLine(key);

        /// <summary>Whether the text has shown at least that many times within the wait.</summary>
        public bool Shown(string text, double seconds, int times = 1)
        {
            for (var waited = Stopwatch.StartNew(); waited.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
                if (Output.Split(text).Length > times)
                    return true;
            return Output.Split(text).Length > times;
        }

        public void Shows(string text, double seconds = 30) => Assert.True(Shown(text, seconds), $"'{text}' not shown; output:\n{Output}");

        /// <summary>Presses the key again, as a user would, until the text has shown that many times.</summary>
        public void PressUntil(string key, string text, int times = 1)
        {
            for (var i = 0; i < 20; i++)
            {
                Key(key);
                if (Shown(text, 1, times))
                    return;
            }
            Assert.Fail($"'{text}' not shown {times} times; output:\n{Output}");
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }
}
