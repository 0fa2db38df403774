// The tests start processes and stop processes by folder, so they never run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Calmezo.Connector.InstallUtil.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// A new temporary folder; on dispose, the processes started from it are ended and it is removed.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        private readonly List<Process> processes = new List<Process>();

        public TempFolder()
        {
            this.Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "InstallUtil.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Path);
        }

        public string Path { get; private set; }

        /// <summary>
        /// Starts a copy of the sleep program from the named folder below this one.
        /// </summary>
        public Process StartTarget(string folderName)
        {
            var targetPath = System.IO.Path.Combine(this.Path, folderName, "sleep");
            if (!File.Exists(targetPath))
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(targetPath));
                File.Copy("/bin/sleep", targetPath);
            }

            var process = Process.Start(new ProcessStartInfo(targetPath, "300") { UseShellExecute = false });
            this.processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            foreach (var process in this.processes)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }

            Directory.Delete(this.Path, true);
        }
    }
}
