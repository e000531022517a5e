/*
 * Shows the launcher's small progress window and runs the self-update checks around the
 * Controller. On load it starts logging, applies a bucket override and refreshes Updater.exe. If a
 * newer launcher is published, it starts Updater.exe and exits; otherwise it creates the
 * Controller and starts its first run. A six-hour poller repeats both checks and, when a launcher
 * update appears, asks the Controller to stop with ShutdownType.Update. StopCompleted starts
 * Updater.exe for that type and closes the application in every case.
 */
using System;
using System.Windows.Forms;

namespace Launcher
{
    /// <summary>
    /// Carries the shutdown type from Controller.Stop to the form, which uses it to decide whether
    /// to start Updater.exe.
    /// </summary>
    public class StopEventArgs : EventArgs
    {
        public ShutdownType Type { get; set; }
    }
    /// <summary>
    /// Main view user interface
    /// </summary>
    public partial class MainForm : Form
    {
        private Controller _controller;
        private Timer _poller;
        public MainForm()
        {
            InitializeComponent();
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            // The |= adds TLS 1.2 to the enabled protocols without removing those already set,
            // before Load makes any network call.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        private static void OnUpdateFileUpdated(object sender, velneRex.Updater.OnFileUpdateEventArgs e)
        {
            velneRex.Logger.Debug("Downloaded/updated Updater file: " + e.Name);
        }

        public void SetProgress(int progress)
        {
            // Invoke moves the assignment to the control's thread, so code on other threads can
            // call these. The value must lie in the bar's range, which is 0 to 100 by default.
            loadingBar.Invoke(new Action(() => { loadingBar.Value = progress; }));
        }

        public void SetLabel(string label)
        {
            statusLabel.Invoke(new Action(() => { statusLabel.Text = label; }));
        }

        /// <summary>
        /// Logging is initialized first because everything after it logs. When a launcher update is
        /// found, the method returns before the Controller exists, so no managed process is
        /// started.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            velneRex.Logger.Init("launcher");
            velneRex.Logger.Debug("Launcher started");
            velneRex.Logger.Debug("Current version: " + System.Windows.Forms.Application.ProductVersion);

            var bucket = ReadBucket();
            // bucket.txt switches the bucket used by the update checks; a missing or empty file
            // keeps the default.
            if (!string.IsNullOrEmpty(bucket))
            {
                velneRex.Updater.Updater.Bucket = bucket;
                velneRex.Logger.Debug("Set bucket to " + bucket + " for checking updates");
            }

            try
            {
                DownloadUpdater();
                if (CheckForUpdate())
                {
                    velneRex.Logger.Debug("New version available for Launcher, starting updater...");
                    System.Diagnostics.Process.Start("Updater.exe");
                    System.Windows.Forms.Application.Exit();
                    return;
                }
            }
            catch (System.Exception ex)
            {
                velneRex.Logger.Error($"Error downloading and checking for updates: {ex}");
            }

            try
            {
                // A failure in the Controller constructor, such as no config being found, ends the
                // application.
                _controller = new Controller(this);
                _controller.StopCompleted += _controller_StopCompleted;
                _controller.Start();
            }
            catch (Exception ex)
            {
                velneRex.Logger.Error($"Error while starting Launcher: {ex}");
                Application.Exit();
            }

            // A Windows Forms timer, so ticks run on the UI thread; 6 × 60 × 60 × 1000 = 21600000
            // ms.
            _poller = new Timer();
            _poller.Interval = 6 * 60 * 60 * 1000; // 6 hours
            _poller.Tick += _poller_Tick;
            _poller.Start();
        }
        private void DownloadUpdater()
        {
            var updaterVersion = "0.0.0.0";
            try
            {
                updaterVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo("Updater.exe").FileVersion;
            }
            catch (Exception ex)
            {
                velneRex.Logger.Debug($"Getting Updater.exe version failed: {ex}");
            } 

            // Check if we need to fetch manifest for Updater
            var updaterLastMod = velneRex.Updater.Updater.GetModified("updater");
            if (updaterVersion != "0.0.0.0" && Properties.Settings.Default.last_updater_update == updaterLastMod)
            {
                velneRex.Logger.Debug("No updater update available. Last-Modified is the same.");
                return;
            }
            var updaterCheck = velneRex.Updater.Updater.Check("updater", updaterVersion);
            var updaterNewVersion = updaterCheck.Item1;
            var updaterFilesToUpdate = updaterCheck.Item2;
            var updaterFilesToDelete = updaterCheck.Item3;

            if (!string.IsNullOrEmpty(updaterNewVersion))
            {
                velneRex.Logger.Debug("New version available for Updater: " + updaterVersion + " -> " + updaterNewVersion + ". Downloading...");
                // Removing before adding keeps a single subscription even though the poller calls
                // this repeatedly.
                velneRex.Updater.Updater.OnFileUpdate -= OnUpdateFileUpdated;
                velneRex.Updater.Updater.OnFileUpdate += OnUpdateFileUpdated;
                velneRex.Updater.Updater.Update(updaterFilesToUpdate, updaterFilesToDelete);
                velneRex.Logger.Debug("Downloading of Updater " + updaterNewVersion + " completed.");
            }
            // Saved only once the check and download went through, so a failed one is tried again.
            Properties.Settings.Default.last_updater_update = updaterLastMod;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Uses the same Last-Modified shortcut as DownloadUpdater, for the launcher itself.
        /// Returns true only when Check reports a non-empty new version. GetModified sits outside
        /// the try, so its exceptions reach the caller's catch.
        /// </summary>
        private bool CheckForUpdate()
        {
            var lastMod = velneRex.Updater.Updater.GetModified("launcher");
            if (Properties.Settings.Default.last_launcher_update == lastMod)
            {
                velneRex.Logger.Debug("No launcher update available. Last-Modified is the same.");
                return false;
            }

            try
            {
                var currentVersion = System.Windows.Forms.Application.ProductVersion;
                var result = velneRex.Updater.Updater.Check("launcher", currentVersion);
                // Saved only after a check that went through, so a failed one is tried again.
                Properties.Settings.Default.last_launcher_update = lastMod;
                Properties.Settings.Default.Save();
                if (!string.IsNullOrEmpty(result.Item1))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                velneRex.Logger.Error($"Error checking for update: {ex}");
            }

            return false;
        }

        private string ReadBucket()
        {
            if (!System.IO.File.Exists("bucket.txt"))
            {
                return "";
            }

            return System.IO.File.ReadAllText("bucket.txt").Trim();
        }

        private void _poller_Tick(object sender, EventArgs e)
        {
            try
            {
                DownloadUpdater();
                if (CheckForUpdate())
                {
                    velneRex.Logger.Debug("New version available for Launcher, stopping Launcher...");
                    // If the worker is busy, Stop only records the request, and the shutdown
                    // happens when the run finishes.
                    _controller.Stop(ShutdownType.Update);
                }
            }
            catch (System.Exception ex)
            {
                velneRex.Logger.Error($"Error while trying to check for Launcher / Updater Update: {ex}");
            }
        }

        /// <summary>
        /// Runs after Controller.Stop has killed all processes. Updater.exe is started only for
        /// Update, and the application exits for every type.
        /// </summary>
        private void _controller_StopCompleted(object sender, StopEventArgs e)
        {
            if (e.Type == ShutdownType.Update)
            {
                velneRex.Logger.Debug("Starting Updater.exe...");
                System.Diagnostics.Process.Start("Updater.exe");
            }
            System.Windows.Forms.Application.Exit();
        }
    }
}
