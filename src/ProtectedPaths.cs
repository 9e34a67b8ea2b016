using System;

namespace AlraTec
{
    internal static class ProtectedPaths
    {
        /// <summary>True for a relative '/'-separated path that stays inside the install folder.</summary>
        public static bool IsSafeRelative(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.Contains(':'))
                return false;
            // A leading '/' gives an empty first segment.
            foreach (string segment in path.Split('/'))
                if (segment.Length == 0 || segment == "." || segment == "..")
                    return false;
            return true;
        }

        /// <summary>True for the player's own files, which the manifest only seeds.</summary>
        public static bool IsProtected(string path)
        {
            return path.StartsWith("config/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
