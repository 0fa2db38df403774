namespace Calmezo.Connector.IO
{
    using System;
    using System.IO;

    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// True when the file lies in the directory or in any folder below it. Whole folder names
        /// are compared, with case ignored as on Windows.
        /// </summary>
        public static bool Contains(this DirectoryInfo directory, FileInfo file)
        {
            var rootPath = TrimSeparators(directory.FullName);
            for (var folder = file.Directory; folder != null; folder = folder.Parent)
            {
                if (string.Equals(TrimSeparators(folder.FullName), rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static string TrimSeparators(string path)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
