/*
 * Stops every other process that has a loaded module file under RootDirectoryPath, except those
 * whose ids are in IgnoredProcessIds. KillAll lists the processes it can query, filters them with
 * IsProcessExcluded, then closes each on its own task, first through its main window and then by
 * killing it, and waits for all tasks under one overall limit. It returns true only when every
 * task finished and reported the process gone, and KillAllOrThrow turns false into
 * KillAllFailedException. Both properties are read when KillAll runs, so set them first.
 */
namespace Calmezo.Connector.InstallUtil
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using Calmezo.Connector.IO;

    public class Killer
    {
        public string RootDirectoryPath { get; set; }

        public int[] IgnoredProcessIds { get; set; }

        public void KillAllOrThrow()
        {
            var killResult = this.KillAll();

            if (killResult == false)
            {
                throw new KillAllFailedException();
            }
        }

        public bool KillAll()
        {
            // RootDirectoryPath must be set first, since DirectoryInfo rejects a null path.
            var rootDirInfo = new DirectoryInfo(this.RootDirectoryPath);

            var allPrc = this.GetAccessibleProcesses().ToList();
            var prcToKill = allPrc.Where(p => this.IsProcessExcluded(p, rootDirInfo) == false).ToList();
            // Nothing to stop counts as success.
            if (prcToKill.Count < 1)
            {
                return true;
            }

            var closeTasks = new List<Task<bool>>();
            foreach (var prc in prcToKill)
            {
                // Each task starts at once, so processes are closed in parallel and their waits
                // overlap instead of adding up.
                var closeAction = this.CloseOrKillProcessAsync(prc, 15.Seconds());
                closeTasks.Add(closeAction);
            }

            bool allTasksOk;
            try
            {
                // WaitAll returns false when the overall limit passes before every task has
                // finished.
                allTasksOk = Task.WaitAll(closeTasks.ToArray(), 60.Seconds());
            }
            catch (AggregateException)
            {
                // A close task that faulted, e.g. because Kill was denied, is a failed close.
                allTasksOk = false;
            }

            if (allTasksOk)
            {
                // Even after a full wait each result is checked, because a task that gives up on a
                // process returns false without faulting.
                allTasksOk = closeTasks.All(t => t.IsCompleted && t.IsFaulted == false && t.Result);
            }

            return allTasksOk;
        }

        private Task<bool> CloseOrKillProcessAsync(Process p, TimeSpan closeWaitTime)
        {
            return Task.Run(() => this.CloseOrKillProcess(p, closeWaitTime));
        }

        private bool CloseOrKillProcess(Process p, TimeSpan closeWaitTime)
        {
            // HasExited is checked after each step, so escalation stops as soon as the process is
            // gone: ask the main window to close, wait, kill, then wait again.
            if (p.HasExited)
            {
                return true;
            }

            // A process without a main window ignores this request and reaches Kill unless it
            // exits during the wait.
            p.CloseMainWindow();
            if (p.HasExited)
            {
                return true;
            }

            p.WaitForExit((int)closeWaitTime.TotalMilliseconds);
            if (p.HasExited)
            {
                return true;
            }

            p.Kill();
            if (p.HasExited)
            {
                return true;
            }

            p.WaitForExit((int)closeWaitTime.TotalMilliseconds);
            if (p.HasExited)
            {
                return true;
            }

            return false;
        }

        private IEnumerable<Process> GetAccessibleProcesses()
        {
            var currentProcess = Process.GetCurrentProcess();
            var processes = Process.GetProcesses();
            // The current process is left out by id, so the tool never stops itself.
            return processes.Where(p => this.IsAccessibleProcess(p) && p.Id != currentProcess.Id);
        }

        private bool IsAccessibleProcess(Process process)
        {
            try
            {
                return process.IfDefined(p => !p.HasExited);
            }
            catch (Win32Exception)
            {
                // A process that can't be queried, such as a protected one, is left alone.
                return false;
            }
        }

        private bool IsProcessExcluded(Process process, DirectoryInfo rootDirInfo)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            if (rootDirInfo == null)
            {
                throw new ArgumentNullException("rootDirInfo");
            }

            // Ignored ids are checked first, before any module list is read.
            if (this.IgnoredProcessIds.IfDefined(ids => ids.Contains(process.Id)))
            {
                return true;
            }

            var filePaths = this.GetFilePaths(process);
            // Processes whose modules can't be read are left alone rather than stopped.
            if (filePaths == null || filePaths.Length < 1)
            {
                return true;
            }

            foreach (var lib in filePaths)
            {
                // A path shorter than the root's full name cannot lie inside it, so it is skipped
                // before a FileInfo is built.
                if (lib.Length < rootDirInfo.FullName.Length)
                {
                    continue;
                }

                var file = new FileInfo(lib);
                // One module under the root is enough: a process whose executable is elsewhere but
                // has loaded a library from the root is still stopped.
                if (rootDirInfo.Contains(file))
                {
                    return false;
                }
            }

            return true;
        }

        private string[] GetFilePaths(Process p)
        {
            // Modules can only be listed for processes of matching bitness, which is why Program
            // relaunches itself as x86 and x64.
            // A process whose modules can't be read, or that has just exited, gives null.
            try
            {
                // Every loaded module counts, not only the main executable.
                return p.Modules.Cast<ProcessModule>().Select(m => m.FileName).ToArray();
            }
            catch (Win32Exception)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

    }
}
