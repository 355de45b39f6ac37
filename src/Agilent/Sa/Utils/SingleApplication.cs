using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Agilent.SA.Utils
{
    /// <summary>
    /// One instance of a program at a time, and whether other programs run. The single-instance
    /// lock is a byte-range lock on a file in the temp folder, named after the program: the system
    /// lets one process hold it and frees it when that process ends (named mutexes are not shared
    /// between processes under Mono).
    /// </summary>
    public static class SingleApplication
    {
        private static FileStream _instanceLock;

        /// <summary>
        /// Takes this program's single-instance lock; true when another process holds it. A process
        /// that already holds it gets false.
        /// </summary>
        public static bool IsAlreadyRunning()
        {
            if (_instanceLock != null)
                return false;
            Assembly entry = Assembly.GetEntryAssembly();
            string program = entry != null ? Path.GetFileName(entry.Location) : Process.GetCurrentProcess().ProcessName;
            var file = new FileStream(Path.Combine(Path.GetTempPath(), program + ".lock"), FileMode.OpenOrCreate,
                                      FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                file.Lock(0, 1);
                _instanceLock = file;
                return false;
            }
            catch (IOException)
            {
                file.Dispose();
                return true;
            }
        }

        /// <summary>Frees the single-instance lock if this process holds it.</summary>
        public static void ReleaseSingleInstance()
        {
            if (_instanceLock == null)
                return;
            _instanceLock.Dispose();
            _instanceLock = null;
        }

        /// <summary>Whether another process runs the program file <paramref name="exeName"/> (e.g. "X.exe").</summary>
        public static bool AreAnyRunning(string exeName)
        {
            return IsAlreadyRunning(exeName, null, false, false);
        }

        /// <summary>Whether another process runs the program file <paramref name="exeName"/>.</summary>
        /// <param name="processes">The processes to look at; null for all of this machine's.</param>
        /// <param name="logResult">Trace what was found.</param>
        /// <param name="logSession0Instance">Trace when the one found runs in session 0, the services' session.</param>
        public static bool IsAlreadyRunning(string exeName, Process[] processes, bool logResult, bool logSession0Instance)
        {
            int self = Process.GetCurrentProcess().Id;
            Process found = (processes ?? Process.GetProcesses()).FirstOrDefault(p => p.Id != self && Runs(p, exeName));
            if (logResult)
                Trace.WriteLine(exeName + (found == null ? " is not running" : " is running as process " + found.Id), "SingleApplication");
            if (found != null && logSession0Instance && found.SessionId == 0)
                Trace.WriteLine(exeName + " runs in session 0 as process " + found.Id, "SingleApplication");
            return found != null;
        }

        private static bool Runs(Process process, string exeName)
        {
            try
            {
                string program = process.ProcessName + ".exe";
                // Under Mono a program started as "mono X.exe" shows as the runtime; its command
                // line names the program: the first argument that is not a runtime option.
                string commandLine = "/proc/" + process.Id + "/cmdline";
                if (File.Exists(commandLine))
                {
                    string[] args = File.ReadAllText(commandLine).Split('\0');
                    if (Path.GetFileName(args[0]).StartsWith("mono", StringComparison.Ordinal))
                        program = args.Skip(1).FirstOrDefault(arg => !arg.StartsWith("-")) ?? program;
                }
                return string.Equals(Path.GetFileName(program), exeName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;   // the process has ended, or is not ours to read
            }
        }
    }
}
