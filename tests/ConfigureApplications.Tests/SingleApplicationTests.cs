/*
 * Exercises SingleApplication across real processes. Each instance is mono's csharp.exe running a
 * script that loads the assembly, prints IsAlreadyRunning, then blocks on ReadLine. The test
 * expects the first instance to see no lock, a second one started while the first is alive to see
 * it held, and a third one started after both have exited to see it released.
 */
using System.Diagnostics;
using System.IO;
using Agilent.SA.Utils;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class SingleApplicationTests
    {
        /// <summary>Starts "mono csharp.exe" on a script that takes the single-instance lock, prints whether it was held, and waits.</summary>
        private static Process StartInstance()
        {
            string script = Path.Combine(Path.GetTempPath(), "single-instance.csx");
            // The script is rewritten on every start, and its ReadLine keeps the process, and so
            // the lock, alive until the test closes its standard input.
            File.WriteAllText(script, "LoadAssembly(@\"" + typeof(SingleApplication).Assembly.Location + "\");\n" +
                                      "Console.WriteLine(Agilent.SA.Utils.SingleApplication.IsAlreadyRunning());\nConsole.ReadLine();\n");
            // csharp.exe is looked for in the folder that holds the runtime's core library.
            string csharp = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "csharp.exe");
            return Process.Start(new ProcessStartInfo("mono", "\"" + csharp + "\" \"" + script + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
        }

        [Fact]
        public void OneProcessHoldsTheLockUntilItEndsAndIsSeenAsRunningUnderMono()
        {
            Assert.False(SingleApplication.AreAnyRunning("no-such-program.exe"));
            using (Process first = StartInstance())
            {
                Assert.Equal("False", first.StandardOutput.ReadLine());
                Assert.True(SingleApplication.AreAnyRunning("CSharp.exe"));
                using (Process second = StartInstance())
                {
                    Assert.Equal("True", second.StandardOutput.ReadLine());
                    // Closing standard input ends the script's ReadLine, and WaitForExit makes
                    // sure the process has ended before the next step runs.
                    second.StandardInput.Close();
                    second.WaitForExit();
                }
                first.StandardInput.Close();
                first.WaitForExit();
            }
            // This start comes only after both earlier processes have exited, so it shows that the
            // lock goes away when its holder ends.
            using (Process third = StartInstance())
            {
                Assert.Equal("False", third.StandardOutput.ReadLine());
                third.StandardInput.Close();
                third.WaitForExit();
            }
        }
    }
}
