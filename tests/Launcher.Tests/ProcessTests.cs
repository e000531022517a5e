/*
 * Tests the ProcessHandler singleton with shell scripts written into the site's data folder, each
 * counting its starts in a log beside it. The tests check the restart rules for main and other
 * programs and the main-exit callback. They also check that only one main runs and that programs
 * in the data folder are found and killed.
 */
using System.Diagnostics;
using System.IO;
using Launcher.Monitor;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>ProcessHandler.</summary>
    public class ProcessTests
    {
        static ProcessHandler Handler => ProcessHandler.GetInstance();

        /// <summary>A program that logs each start; its first run exits with exitCode after the given seconds, later ones run on.</summary>
        static string Program(Site site, string name, int exitCode, string seconds = "0.5")
        {
            // On the first run the script sleeps, then exits with exitCode. From the second start
            // on its log has more than one line and it execs sleep 60, so a restart shows as
            // exactly two starts.
            Helpers.Script(site.Data(name), $"echo started >> \"$0.log\"\n[ $(wc -l < \"$0.log\") -gt 1 ] && exec sleep 60\nsleep {seconds}\nexit {exitCode}");
            return site.Data(name);
        }

        /// <summary>
        /// How many times the program has started; 0 before its first start.
        /// </summary>
        static int Starts(string program) => File.Exists(program + ".log") ? File.ReadAllLines(program + ".log").Length : 0;

        [Fact]
        public void RestartsByTheRules()
        {
            using (var site = new Site())
            {
                var mainExits = 0;
                Handler.onMainExit = () => mainExits++;
                Handler.AlwaysRestart = false;
                var failing = Program(site, "failing.exe", 3);
                // Exits 2 s after the failing one: two exits at once race on the handler's list.
                var keepAlive = Program(site, "keepalive.exe", 0, "2.5");
                var killed = Program(site, "killed.exe", 0);
                // The main script exits 3 and the non-main one exits 0. With AlwaysRestart off
                // both are expected to restart, while the killed program is not.
                Handler.Start(failing, true);
                Handler.Start(keepAlive, false);
                Handler.Start(killed, false);
                Assert.True(Helpers.WaitFor(() => Starts(killed) == 1));
                Handler.Kill(killed);
                Assert.True(Helpers.WaitFor(() => Starts(failing) == 2 && Starts(keepAlive) == 2, 20));
                Assert.Equal(1, Starts(killed));
                Handler.KillAll();

                // A main that exits 0 with AlwaysRestart off triggers onMainExit once. With
                // AlwaysRestart on, always.exe is restarted instead and mainExits stays 1.
                Handler.Start(Program(site, "clean.exe", 0), true);
                Assert.True(Helpers.WaitFor(() => mainExits == 1));
                Handler.AlwaysRestart = true;
                var always = Program(site, "always.exe", 0);
                Handler.Start(always, true);
                Assert.True(Helpers.WaitFor(() => Starts(always) == 2, 20));
                Assert.Equal(1, mainExits);
            }
        }

        [Fact]
        public void StartsOneMainAndFindsCopiesInTheFolder()
        {
            using (var site = new Site())
            {
                var first = Program(site, "first.exe", 0);
                // Start returns the pid. A second main is refused with 0, and starting the same
                // program again returns its running pid.
                var pid = Handler.Start(first, true);
                Assert.Equal(0, Handler.Start(Program(site, "second.exe", 0), true));
                Assert.Equal(pid, Handler.Start(first, false));
                Handler.KillAll();

                // A copy of /bin/sleep in the data folder, started outside the handler; Connect
                // attaches to it by name.
                File.Copy("/bin/sleep", site.Data("sleeper.exe"));
                Process.Start(site.Data("sleeper.exe"), "60");
                Assert.True(Handler.Connect("sleeper.exe", false));
                Assert.True(Handler.Running("sleeper.exe"));
                Handler.KillAll();

                var leftover = Process.Start(site.Data("sleeper.exe"), "60");
                // ForceKill on each executable listed from the data folder must end the untracked
                // sleeper within 5 s.
                foreach (var executable in ProcessHandler.GetExecutablesFromDirectory(true))
                    ProcessHandler.ForceKill(executable);
                Assert.True(leftover.WaitForExit(5000));
            }
        }
    }
}
