using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the processes of the machine and the registry: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrowsersExtensions.Tests
{
    /// <summary>
    /// A harmless process (a copy of sleep) that runs under a browser's process name.
    /// </summary>
    public sealed class FakeProcess : IDisposable
    {
        public FakeProcess(string folder, string processName)
        {
            var file = Path.Combine(folder, processName);
            // A copy of sleep named after the browser, so the process name matches; several fakes
            // in one folder reuse the same copy.
            if (!File.Exists(file)) File.Copy("/bin/sleep", file);
            // Sleeps 60 seconds, so a fake that is never killed still ends on its own.
            Process = Process.Start(file, "60");
        }

        public Process Process { get; }

        public void Dispose()
        {
            // WaitForExit makes sure the process is gone before the next process check.
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit();
        }
    }
}
