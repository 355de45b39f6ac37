using System;
using System.IO;
using System.Linq;

namespace Agilent.SA.Utils
{
    /// <summary>Finds installed programs' files under the Program Files folders.</summary>
    public static class UserUtil
    {
        private static readonly string[] _programFilesVariables = { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" };

        /// <summary>The full path of the folder, or null when no Program Files folder holds it (as on Linux).</summary>
        public static string FindFolderInProgramFiles(string relativePath)
        {
            return Find(relativePath, Directory.Exists);
        }

        /// <summary>The full path of the file, or null when no Program Files folder holds it (as on Linux).</summary>
        public static string FindFileInProgramFiles(string relativePath)
        {
            return Find(relativePath, File.Exists);
        }

        private static string Find(string relativePath, Func<string, bool> exists)
        {
            string relative = relativePath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            return _programFilesVariables.Select(Environment.GetEnvironmentVariable)
                                         .Where(root => !string.IsNullOrEmpty(root))
                                         .Select(root => Path.Combine(root, relative))
                                         .FirstOrDefault(exists);
        }
    }
}
