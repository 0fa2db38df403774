/*
 * Keeps an installing flag as a text file in a root directory, with the time it was set on the
 * first line. Setting overwrites the file with the current local time, clearing deletes it, and
 * reading treats a missing, blank or unparsable file as no flag. A flag counts as on only while it
 * is under 100 seconds old, so a file left behind turns itself off.
 */
namespace Calmezo.Connector.InstallUtil
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Calmezo.Connector.IO;

    public class InstallHelper
    {
        public static bool IsInstallingFlagOn(DateTime flagValue)
        {
            var now = DateTime.Now;
            // Example: set at 10:00:00 and checked at 10:01:30 gives 90 seconds, so on; at
            // 10:01:40 it gives 100, so off; a flag time later than now gives a negative value,
            // also off.
            var duration = (now - flagValue).TotalSeconds;
            if (duration < 0)
            {
                return false;
            }

            if (duration < 100)
            {
                return true;
            }

            return false;
        }

        public static string GetTemporaryInstallFlagFilePath(string rootDirPath)
        {
            return Path.Combine(rootDirPath, "InstallFlag.txt");
        }

        public static bool IsInstallingFlagOn(string rootDirPath)
        {
            var flagValue = GetInstallingFlag(rootDirPath);
            if (flagValue != null)
            {
                return IsInstallingFlagOn(flagValue.Value);
            }

            return false;
        }

        public static void SetInstallingFlagOn(string rootDirPath)
        {
            // Invariant culture is written here and read back by GetInstallingFlag, so the flag
            // reads the same under every culture.
            var current = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            var path = GetTemporaryInstallFlagFilePath(rootDirPath);
            // WriteAllText replaces any earlier content, so setting the flag again restarts its
            // 100-second window.
            File.WriteAllText(path, current);
        }

        public static void SetInstallingFlagOff(string rootDirPath)
        {
            var path = GetTemporaryInstallFlagFilePath(rootDirPath);
            IOHelper.DeleteFileIfExists(path);
        }

        public static DateTime? GetInstallingFlag(string rootDirPath)
        {
            var flagFile = GetTemporaryInstallFlagFilePath(rootDirPath);
            if (!File.Exists(flagFile))
            {
                return null;
            }

            // Only the first line is read; anything after it is ignored.
            var flagRawValue = File.ReadLines(flagFile).FirstOrDefault();
            if (flagRawValue.IsEmptyOrWhitespace())
            {
                return null;
            }

            DateTime flagValue;
            if (DateTime.TryParse(flagRawValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out flagValue))
            {
                return flagValue;
            }

            return null;
        }
    }
}
