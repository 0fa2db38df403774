namespace Calmezo.Utils
{
    using System;
    using System.Linq;

    /// <summary>
    /// Arguments compare with case ignored. Every method that changes arguments returns a new array.
    /// </summary>
    public static class CmdHelper
    {
        public static bool HasFlag(string[] args, string flag)
        {
            return IndexOf(args, flag) >= 0;
        }

        /// <summary>
        /// Returns the argument after the name, or null when the name is missing or is the last argument.
        /// </summary>
        public static string GetValue(string[] args, string name)
        {
            var index = IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length)
            {
                return null;
            }

            return args[index + 1];
        }

        public static string[] AddFlag(string[] args, string flag)
        {
            if (HasFlag(args, flag))
            {
                return args.ToArray();
            }

            return args.Concat(new[] { flag }).ToArray();
        }

        public static string[] RemoveFlag(string[] args, string flag)
        {
            return args.Where(a => !IsSame(a, flag)).ToArray();
        }

        public static string[] ReplaceOrAddValue(string[] args, string name, string value)
        {
            var index = IndexOf(args, name);
            if (index < 0)
            {
                return args.Concat(new[] { name, value }).ToArray();
            }

            var result = args.ToList();
            if (index + 1 < result.Count)
            {
                result[index + 1] = value;
            }
            else
            {
                result.Add(value);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Joins the arguments into one command line; an empty argument or one with a space is quoted.
        /// </summary>
        public static string ToString(string[] args)
        {
            var quoted = args.Select(a => a.Length == 0 || a.Contains(" ") ? "\"" + a + "\"" : a);
            return string.Join(" ", quoted);
        }

        private static int IndexOf(string[] args, string name)
        {
            return Array.FindIndex(args, a => IsSame(a, name));
        }

        private static bool IsSame(string arg, string name)
        {
            return string.Equals(arg, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
