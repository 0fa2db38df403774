/*
 * Runs an install-time command line that can set or clear an installing flag file and stop
 * processes running from the directory of the entry assembly. Main reads the switches and runs the
 * chosen steps in a fixed order, each through DoAction, which under /noError writes an exception
 * to standard error and lets the next step run. Stopping processes is split by bitness: the part
 * matching this process runs Killer here, and the other part relaunches a sibling executable with
 * adjusted arguments and waits for it. The flag file and the process root both come from
 * GetStartDirPath.
 */
namespace Calmezo.Connector.InstallUtil.AnyCpu
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Utils;

    public sealed class Program
    {
        public const string CmdArgFlag = "/flag";
        public const string CmdArgUnflag = "/unflag";
        public const string CmdArgNoError = "/noError";
        public const string CmdArgStopProcesses = "/stopProcesses";
        public const string CmdArgIgnoredPids = "/ignoredPIDs";
        public const string CmdArgDebug = "/debug";

        /// <summary>
        /// These restrict /stopProcesses to one bitness; with neither present both parts are
        /// handled, and the relaunch helpers use them to confine a child to a single part.
        /// </summary>
        public const string CmdArgX86Targets = "/x86targets";
        public const string CmdArgX64Targets = "/x64targets";

        public static int Main(string[] args)
        {
            // Set from /noError before any action runs, so every DoAction call below and the outer
            // catch see the same setting.
            var ignoreErrors = false;

            var operationFound = false;

            try
            {
                var hasNoError = CmdHelper.HasFlag(args, CmdArgNoError);
                if (hasNoError)
                {
                    ignoreErrors = true;
                }

                var hasDebug = CmdHelper.HasFlag(args, CmdArgDebug);
                if (hasDebug)
                {
                    // /debug runs before the real work so a debugger can attach first; it does not
                    // set operationFound, so /debug on its own still prints help.
                    DoAction(ignoreErrors, () => AttachDebuger());
                }

                // The checks run flag, stop processes, unflag in this order whatever order the
                // switches were given in, so '/unflag /stopProcesses /flag' still raises the flag
                // before stopping and clears it last.
                var hasFlag = CmdHelper.HasFlag(args, CmdArgFlag);
                if (hasFlag)
                {
                    operationFound = true;
                    DoAction(ignoreErrors, () => SetInstallingFlagOn());
                }

                var hasStopProcesses = CmdHelper.HasFlag(args, CmdArgStopProcesses);
                if (hasStopProcesses)
                {
                    operationFound = true;
                    // ignoreErrors is passed through as well, so inside StopProcesses a failure of
                    // the x86 part does not skip the x64 part when /noError is given.
                    DoAction(ignoreErrors, () => StopProcesses(ignoreErrors, args));
                }

                var hasUnflag = CmdHelper.HasFlag(args, CmdArgUnflag);
                if (hasUnflag)
                {
                    operationFound = true;
                    DoAction(ignoreErrors, () => SetInstallingFlagOff());
                }

                if (!operationFound)
                {
                    DoAction(ignoreErrors, () => PrintHelp());
                }
            }
            catch (Exception ex)
            {
                // Without /noError an exception from a step reaches here and is rethrown, so it
                // escapes Main; with /noError DoAction has already swallowed step failures, so
                // only an exception thrown outside a step, such as while reading the switches,
                // arrives here and the exit code stays 0.
                if (ignoreErrors)
                {
                    Console.Error.WriteLine(ex);
                    return 0;
                }
                else
                {
                    throw;
                }
            }

            // Every path that does not rethrow returns 0; a failure shows only as an exception
            // escaping Main.
            return 0;
        }

        /// <summary>
        /// Runs one step; without ignoreErrors an exception propagates and ends Main, with it the
        /// exception is written to standard error and swallowed. Example: with '/flag
        /// /stopProcesses /unflag /noError' the flag is still cleared when stopping processes
        /// fails.
        /// </summary>
        private static void DoAction(bool ignoreErrors, Action action)
        {
            Check.ThrowIfArgIsNull(action, "action");

            if (!ignoreErrors)
            {
                action.Invoke();
            }
            else
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        private static void AttachDebuger()
        {
            // A run that is already being debugged is not prompted again.
            if (Debugger.IsAttached)
            {
                return;
            }

            Debugger.Launch();
        }

        private static void PrintHelp()
        {
            var rows = new[]
                           {
                               "Calmezo Connector install utility",
                               "All command-line arguments are case insensitive.",
                               string.Format("\t{0}\t\t= sets (un/re)installing flag on", CmdArgFlag),
                               string.Format("\t{0}\t\t= sets (un/re)installing flag off", CmdArgUnflag),
                               string.Format("\t{0}\t\t= close or kill processes running in current directory and subdirectories", CmdArgStopProcesses),
                               string.Format("\t{0}\t\t= semicolon separated PIDs which should be ignored when '{1}' is specified", CmdArgIgnoredPids, CmdArgStopProcesses),
                               string.Format("\t{0}\t\t= (optional) error/exceptions are ignored, the exit code will be always 0", CmdArgNoError),
                               string.Format("\t{0}\t\t= (optional) request attaching debuger", CmdArgDebug),
                               "",
                               "------------------------------",
                               "       Sample usages           ",
                               "------------------------------",
                               "Sets (un/re)installing flag on. When something went wrong, the exit code will be not 0.",
                               string.Format("\tInstallUtill.exe {0}", CmdArgFlag),
                               "",
                               "------------------------------",
                               "Sets (un/re)installing flag on. When something went wrong, error will be ignored and exit code will be 0.", 
                               string.Format("\tInstallUtill.exe {0} {1}", CmdArgFlag, CmdArgNoError),
                               "",
                               "------------------------------",
                               "Stop all processes running from current directory or subdirectories. The processes with IDs '1', '148' and '587' will be ignored.", 
                               string.Format("\tInstallUtill.exe {0} {1} '1;148;587'", CmdArgStopProcesses, CmdArgIgnoredPids),
                               "",
                               "------------------------------",
                               string.Format(
                                   "Sets (un/re)installing flag on.{0} + Stop all processes running from current directory or subdirectories. The processes with IDs '1', '148' and '587' will be ignored.{0} + Sets (un/re)installing flag off.", Environment.NewLine),
                               string.Format("\tInstallUtill.exe {0} {1} {2} {3} '1;148;587'", CmdArgFlag, CmdArgUnflag, CmdArgStopProcesses, CmdArgIgnoredPids),
                           };

            // The rows are joined with newlines and written in one call.
            Console.WriteLine(string.Join(Environment.NewLine, rows));
        }

        private static void SetInstallingFlagOn()
        {
            // The flag file sits next to the entry assembly, the same directory used as the root
            // when stopping processes.
            var startDirPath = GetStartDirPath();
            InstallHelper.SetInstallingFlagOn(startDirPath);
        }

        private static void SetInstallingFlagOff()
        {
            var startDirPath = GetStartDirPath();
            InstallHelper.SetInstallingFlagOff(startDirPath);
        }

        private static void StopProcesses(bool ignoreErrors, string[] args)
        {
            var hasX86Targets = CmdHelper.HasFlag(args, CmdArgX86Targets);
            var hasX64Targets = CmdHelper.HasFlag(args, CmdArgX64Targets);

            var killProcessesWithX86 = false;
            var killProcessesWithX64 = false;
            // Example: '/stopProcesses /x64targets' handles only the x64 part, while
            // '/stopProcesses' alone handles both.
            if (!hasX86Targets && !hasX64Targets)
            {
                // No one specified, then do all
                killProcessesWithX86 = true;
                killProcessesWithX64 = true;
            }
            else
            {
                // Only kill when is explicitly specified
                if (hasX86Targets)
                {
                    killProcessesWithX86 = true;
                }
                if (hasX64Targets)
                {
                    killProcessesWithX64 = true;
                }
            }

            if (killProcessesWithX86)
            {
                DoAction(ignoreErrors, () => StopProcessesX86(args));
            }

            if (killProcessesWithX64)
            {
                DoAction(ignoreErrors, () => StopProcessesX64(args));
            }
        }

        private static void StopProcessesX86(string[] args)
        {
            // A 32-bit process handles the x86 part itself; a 64-bit one hands it to
            // InstallUtilx86.exe and waits for it.
            if (!Environment.Is64BitProcess)
            {
                StopProcessesCore(args);
            }
            else
            {
                StartAsX86(args);
            }
        }

        private static void StopProcessesX64(string[] args)
        {
            // A 64-bit process handles the x64 part itself; a 32-bit one on a 64-bit OS relaunches
            // as InstallUtilx64.exe, and on a 32-bit OS there are no 64-bit processes, so nothing
            // is done.
            if (Environment.Is64BitProcess)
            {
                StopProcessesCore(args);
            }
            else if (Environment.Is64BitOperatingSystem)
            {
                StartAsX64(args);
            }
            else
            {
                // 32bit, do nothing.
            }
        }

        private static void StopProcessesCore(string[] args)
        {
            // Each run builds a fresh Killer rooted at the entry assembly's directory.
            var killer = new Killer();

            killer.RootDirectoryPath = GetStartDirPath();

            var ignoredPids = CmdHelper.GetValue(args, CmdArgIgnoredPids);
            // IgnoredProcessIds is left unset when the switch is missing or blank.
            if (!ignoredPids.IsEmptyOrWhitespace())
            {
                // Entries for which ToInt gives no value are dropped rather than failing the run,
                // so only ids that converted reach IgnoredProcessIds.
                var idsStringArray = ignoredPids.Split(new[] { ';' });
                var idsIntArray = idsStringArray.Select(id => id.ToInt()).Where(n => n.HasValue).Select(n => n.Value).ToArray();
                killer.IgnoredProcessIds = idsIntArray;
            }

            killer.KillAllOrThrow();
        }

        private static int StartAsX86(string[] args)
        {
            // Removing the x64 switch and adding the x86 one confines the child to the x86 part,
            // so it does not relaunch for x64 in turn.
            var args2 = CmdHelper.RemoveFlag(args, CmdArgX64Targets);
            args2 = CmdHelper.AddFlag(args2, CmdArgX86Targets);
            return StartAsCore("InstallUtilx86.exe", args2);
        }

        private static int StartAsX64(string[] args)
        {
            // Mirrors StartAsX86: the child sees only the x64 switch and does only the x64 part.
            var args2 = CmdHelper.RemoveFlag(args, CmdArgX86Targets);
            args2 = CmdHelper.AddFlag(args2, CmdArgX64Targets);
            return StartAsCore("InstallUtilx64.exe", args2);
        }

        private static int StartAsCore(string exeFileName, string[] args)
        {
            var path = GetStartDirPath();
            var realExePath = Path.Combine(path, exeFileName);

            var currentProcessId = string.Format("{0}", Process.GetCurrentProcess().Id);

            // Prepare new arguments; add this process to ignore process list.
            var ignoredPids = CmdHelper.GetValue(args, CmdArgIgnoredPids);
            // This process runs from the same directory and waits on the child, so without its id
            // in the list the child would stop its own parent. Example: an ignored list '1;148'
            // and current id 900 become '1;148;900'.
            if (ignoredPids.IsEmptyOrWhitespace())
            {
                ignoredPids = currentProcessId;
            }
            else
            {
                ignoredPids += ";" + currentProcessId;
            }

            var args2 = CmdHelper.ReplaceOrAddValue(args, CmdArgIgnoredPids, ignoredPids);
            // The flag switches are removed so only the parent touches the flag file and the child
            // handles just the stop request.
            args2 = CmdHelper.RemoveFlag(args2, CmdArgFlag);
            args2 = CmdHelper.RemoveFlag(args2, CmdArgUnflag);

            var argsStr = CmdHelper.ToString(args2);

            // Blocks until the child exits; the child's exit code is returned to the caller.
            var prc = Process.Start(realExePath, argsStr);
            prc.EnableRaisingEvents = true;
            prc.WaitForExit();
            var exitCode = prc.ExitCode;
            prc.Dispose();

            return exitCode;
        }

        private static string GetStartDirPath()
        {
            // The directory holding the entry assembly file is the flag location and the root for
            // matching processes; the lambda runs through IfDefined on that assembly.
            var entryAssembly = Assembly.GetEntryAssembly();
            return entryAssembly.IfDefined(a => Path.GetDirectoryName(entryAssembly.Location));
        }
    }
}
