/*
 * End-to-end tests of the launcher running inside this process. Each test builds a Site, often a
 * Bucket, and a Running form. It then drives the launcher through HTTP requests, private handlers
 * called by reflection, or direct Controller calls. The tests cover single-instance exit, the
 * status label sequence, started programs, the refresh timer, self-update and its markers, and
 * local and network settings. They also cover branch.txt, ordered update tasks, error retries,
 * display-change restarts and embedded assembly resolution. Programs are found through
 * Helpers.Pid, where 0 means none is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>The launcher's jobs, through Program, MainForm and Controller as the program joins them.</summary>
    public class LauncherTests
    {
        [Fact]
        public void SecondInstanceExits()
        {
            // Named mutexes are per process under Mono: this process holds the one a first launcher would, and the
            // second runs in a domain of its own, as its Application.Exit would end the next message loop here.
            using (new Mutex(true, "Universal_AppLauncher"))
            {
                // Main in the new domain finds the mutex held. The thread only has to finish
                // within 10 s, which shows it returned without entering a message loop.
                var main = new Thread(() => AppDomain.CreateDomain("second").ExecuteAssemblyByName(typeof(MainForm).Assembly.GetName()));
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                Assert.True(main.Join(10000));
            }
        }

        [Fact]
        public void StartsTheSiteThenShutsDown()
        {
            // Label texts are gathered from the created hook, before Application.Run, so both the
            // first text and every change are seen.
            var labels = new List<string>();
            using (var site = new Site())
            using (var running = new Running(form =>
            {
                var label = form.Field<Label>("statusLabel");
                labels.Add(label.Text);
                label.TextChanged += (sender, e) => labels.Add(label.Text);
            }))
            {
                running.WaitForCheck();

                // Distinct drops repeated texts, so only the order in which each text first
                // appears is checked.
                Assert.Equal(new[] { "Starting", "Updating...", "Checking for updates..." }, labels.Distinct());
                Assert.True(File.Exists(site.Data("main.exe")));
                // Expects the content's update task to have written task.log in the site folder.
                Assert.StartsWith("task ran", File.ReadAllText(Path.Combine(site.Folder, "task.log")));
                Assert.NotEqual(0, Helpers.Pid(site.Data("main.exe")));
                Assert.NotEqual(0, Helpers.Pid(site.Data("keepalive.exe")));
                var timer = running.Controller.Field<System.Timers.Timer>("_timer");
                // Interval 240 from the settings is in minutes: 240 * 60 * 1000 = 14,400,000 ms.
                Assert.Equal(240 * 60 * 1000, timer.Interval);
                Assert.True(timer.Enabled);

                Helpers.Request("/shutdown");
                Assert.True(running.Exited());
                // After shutdown both programs must be gone, which Pid shows as 0.
                Assert.Equal(0, Helpers.Pid(site.Data("main.exe")));
                Assert.Equal(0, Helpers.Pid(site.Data("keepalive.exe")));
            }
        }

        [Fact]
        public void SelfUpdatesOnTheTick()
        {
            using (var bucket = new Bucket())
            using (var site = new Site())
            {
                File.Copy(Path.Combine(Helpers.Top, "velneRex/example/bin/Debug/net48/Updater.exe"), Path.Combine(bucket.Folder, "Updater.exe"));
                bucket.Put("updater/updates.json", "{\"1.0.0.0\":{\"Updater.exe\":\"" + bucket.Url("Updater.exe") + "\"}}");
                using (var running = new Running())
                {
                    running.WaitForCheck();
                    Assert.Equal("1.0.0.0", FileVersionInfo.GetVersionInfo("Updater.exe").FileVersion);

                    bucket.Put("launcher/updates.json", "{\"9.9.9.9\":{},\"1.0.0.0\":{}}");
                    // Invoke runs the private tick handler on the shared thread that owns the
                    // form.
                    running.Form.Invoke(new Action(() => running.Form.Call("_poller_Tick", null, EventArgs.Empty)));
                    Assert.True(running.Exited());
                    Assert.Equal(0, Helpers.Pid(site.Data("main.exe")));
                }
            }
        }

        [Fact]
        public void UpdatesOnlyWhenLastModifiedChanged()
        {
            using (var bucket = new Bucket())
            using (new Site())
            using (var form = new MainForm())
            {
                bucket.Put("launcher/updates.json", "{\"9.9.9.9\":{},\"1.0.0.0\":{}}");
                // With the stored marker equal to the manifest's current modified value,
                // CheckForUpdate finds nothing new. Clearing the marker makes the same manifest
                // count as new.
                Properties.Settings.Default.last_launcher_update = velneRex.Updater.Updater.GetModified("launcher");
                Assert.False((bool)form.Call("CheckForUpdate"));
                Properties.Settings.Default.last_launcher_update = "";
                Assert.True((bool)form.Call("CheckForUpdate"));

                // A check that fails keeps the old marker: the same manifest, readable again, is checked again.
                var manifest = Path.Combine(bucket.Folder, "launcher/updates.json");
                // Truncated JSON makes the check fail. The write time is saved so the repaired
                // manifest can be given the same modified value again.
                bucket.Put("launcher/updates.json", "{\"9.9.9.9\":");
                var modified = File.GetLastWriteTimeUtc(manifest);
                Properties.Settings.Default.last_launcher_update = "";
                Assert.False((bool)form.Call("CheckForUpdate"));
                bucket.Put("launcher/updates.json", "{\"9.9.9.9\":{},\"1.0.0.0\":{}}");
                // The repaired manifest looks unchanged, so a true result shows the failed check
                // stored no marker.
                File.SetLastWriteTimeUtc(manifest, modified);
                Assert.True((bool)form.Call("CheckForUpdate"));

                // So does a failed download of the updater: it is fetched on the next check of the same manifest.
                File.Copy(Path.Combine(Helpers.Top, "velneRex/example/bin/Debug/net48/Updater.exe"), "Updater.exe");
                bucket.Put("updater/updates.json", "{\"2.0.0.0\":{\"Updater.exe\":\"" + bucket.Url("2/Updater.exe") + "\"}}");
                Properties.Settings.Default.last_updater_update = "";
                // The link points at a file not yet in the bucket, so DownloadUpdater throws. Once
                // the file is put, a second call with the same manifest replaces Updater.exe.
                Assert.ThrowsAny<Exception>(() => form.Call("DownloadUpdater"));
                bucket.Put("2/Updater.exe", "new");
                form.Call("DownloadUpdater");
                Assert.Equal("new", File.ReadAllText("Updater.exe"));
            }
        }

        [Fact]
        public void LoadsLocalAndNetworkSettings()
        {
            using (var bucket = new Bucket())
            using (var site = new Site())
            {
                bucket.Put("configs/launcher.config", "{\"Interval\":60,\"Branch\":\"network\"}");
                // LoadSettings is private and static. The network config in the bucket overrides
                // Interval and Branch, while Executable keeps its local value.
                var settings = (Settings)typeof(Controller).Call("LoadSettings");

                Assert.Equal(60, settings.Interval);
                Assert.Equal("network", settings.Branch);
                Assert.Equal("main.exe", settings.Executable);
                // launcher.config on disk no longer starts with '{', yet Settings.Read still
                // returns the merged Interval of 60.
                Assert.NotEqual('{', File.ReadAllText("launcher.config")[0]);
                Assert.Equal(60, Settings.Read("launcher.config").Interval);
            }
        }

        [Fact]
        public void BranchTxtOverridesBranch()
        {
            using (var site = new Site())
            {
                File.WriteAllText(Path.Combine(site.Content, "other.txt"), "");
                site.Push("other");
                // branch.txt holds the name passed through Encrypter.CryptBuffer. It overrides
                // master from launcher.config, so other.txt from the other branch appears.
                var branch = System.Text.Encoding.ASCII.GetBytes("other");
                velneRex.Encrypter.Encrypter.CryptBuffer(branch);
                Directory.CreateDirectory("data");
                File.WriteAllBytes(site.Data("branch.txt"), branch);
                using (var running = new Running())
                {
                    running.WaitForCheck();
                    Assert.True(File.Exists(site.Data("other.txt")));
                }
            }
        }

        [Fact]
        public void RunsTasksInOrderUntilOneFailsAndRestarts()
        {
            using (var site = new Site())
            {
                // Scripts are created out of name order. Each appends its name to order.log and
                // exits non-zero only when it is 02.
                foreach (var name in new[] { "03", "01", "02" })
                    Helpers.Script(Path.Combine(site.Content, "updates", name), $"echo {name} >> ../order.log\n[ {name} != 02 ]");
                // Deleting 001_task.sh from the content leaves only these three scripts as tasks.
                File.Delete(Path.Combine(site.Content, "updates/001_task.sh"));
                site.Push();
                using (var running = new Running())
                {
                    running.WaitForCheck();
                    var main = Helpers.Pid(site.Data("main.exe"));
                    // Tasks run in name order and stop at the first failure, so 01 and 02 run but
                    // never 03. The data checkout stays clean.
                    Assert.Equal("01\n02\n", File.ReadAllText("order.log"));
                    Assert.Equal("", Helpers.Sh("git -C data status --porcelain"));

                    Helpers.Request("/restart");
                    // After /restart the failed 02 runs again but 01 does not. The log grows from
                    // 6 to 9 characters ("01\n02\n02\n"), and main.exe gets a new pid.
                    Assert.True(Helpers.WaitFor(() => File.ReadAllText("order.log").Length > 6));
                    running.WaitForCheck();
                    Assert.Equal("01\n02\n02\n", File.ReadAllText("order.log"));
                    Assert.NotEqual(main, Helpers.Pid(site.Data("main.exe")));
                }
            }
        }

        [Fact]
        public void RetriesAfterErrorsThenCarriesOn()
        {
            // A nonexistent repository makes every update attempt fail.
            using (var site = new Site(settings: ",\"Repository\":\"/nonexistent\""))
            using (var running = new Running())
            {
                // The null-conditional operators cover a form or controller that does not exist
                // yet when polling starts.
                Assert.True(Helpers.WaitFor(() => running.Form?.Field<Controller>("_controller")?.Field<bool>("firstError") == true));
                var controller = running.Controller;
                var timer = controller.Field<System.Timers.Timer>("_timer");
                // After an error the timer uses 60 s instead of the configured 240 minutes.
                Assert.Equal(60 * 1000, timer.Interval);

                controller.Start();
                // The next failed start sets forceKilled. The one after clears it and firstError,
                // keeps the 60 s interval and re-enables the timer.
                Assert.True(Helpers.WaitFor(() => controller.Field<bool>("forceKilled")));
                Assert.Equal(60 * 1000, timer.Interval);

                controller.Start();
                Assert.True(Helpers.WaitFor(() => !controller.Field<bool>("forceKilled")));
                Assert.False(controller.Field<bool>("firstError"));
                Assert.Equal(60 * 1000, timer.Interval);
                Assert.True(Helpers.WaitFor(() => timer.Enabled));
            }
        }

        [Fact]
        public void RestartsEveryProgramOnDisplayChange()
        {
            using (var site = new Site(settings: ",\"RestartOnResolutionChange\":true"))
            using (var running = new Running())
            {
                running.WaitForCheck();
                var main = Helpers.Pid(site.Data("main.exe"));
                var keepAlive = Helpers.Pid(site.Data("keepalive.exe"));
                // Mono never raises SystemEvents.DisplaySettingsChanged: call the handler the controller subscribes.
                running.Controller.Call("OnDisplaySettingsChanged", null, EventArgs.Empty);
                // Both programs have new pids, so each was restarted.
                Assert.NotEqual(main, Helpers.Pid(site.Data("main.exe")));
                Assert.NotEqual(keepAlive, Helpers.Pid(site.Data("keepalive.exe")));
            }
        }

        [Fact]
        public void ResolvesEmbeddedAssembliesOnceMainAttachedTheLoader()
        {
            // A domain whose folder holds no General.dll: Main attaches the loader (and exits, as the mutex is held).
            var folder = Helpers.TempFolder();
            // Only the launcher and test assemblies are copied, so General cannot be found as a
            // file in this folder.
            foreach (var file in new[] { "Launcher.exe", "Launcher.Tests.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            var domain = AppDomain.CreateDomain("embedded", null, new AppDomainSetup { ApplicationBase = folder });
            using (new Mutex(true, "Universal_AppLauncher"))
                domain.ExecuteAssembly(Path.Combine(folder, "Launcher.exe"));
            // The load runs inside the other domain and passes its result back through SetData and
            // GetData. Location is empty for an assembly loaded from memory, which shows General
            // came through the loader Main attached.
            domain.DoCallBack(LoadGeneral);
            Assert.Equal("", domain.GetData("General"));
        }

        static void LoadGeneral() => AppDomain.CurrentDomain.SetData("General", System.Reflection.Assembly.Load("General").Location);
    }
}
