/*
 * Keeps a set of executables in a data folder up to date and running. Settings come from a local
 * .config file and can be replaced by a copy read from an S3 bucket. A BackgroundWorker fetches
 * the git repository in that folder and applies any change. When a run finishes, Worker_Completed
 * runs pending update scripts, launches the main executable and the keepalive.json entries through
 * the shared ProcessHandler, and re-arms a timer whose Elapsed calls Start again. The HTTP
 * endpoint, the view and a broken repository all end in Stop. While the worker is busy, Stop parks
 * the shutdown type in _exit and Worker_Completed replays it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using velneRex;
using velneRex.Encrypter;
using velneRex.Once;
using Launcher.Monitor;
using LibGit2Sharp;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Launcher
{
    public class Controller
    {
        /// <summary>
        /// Escalation flags for failed runs under monitoring. The first failure only retries after
        /// a minute, and the second also force-kills executables. A successful completion, or a
        /// third failure, falls through and resets both.
        /// </summary>
        private bool firstError = false;
        private bool forceKilled = false;
        /// <summary>
        /// Shutdown requested while the worker was busy; Worker_Completed replays it through Stop
        /// instead of continuing the normal path.
        /// </summary>
        private ShutdownType _exit = ShutdownType.None;
        /// <summary>
        /// Appended to the current directory, so C:\app gives C:\app/data/. The repository,
        /// keepalive.json, branch.txt and the updates folder all live under it.
        /// </summary>
        const string TargetDirectory = "/data/";
        /// <summary>
        /// Default bucket name for the network config URL, used when no bucket.txt exists in the
        /// current directory.
        /// </summary>
        const string _bucket = "universal-update-files";
        public event EventHandler<StopEventArgs> StopCompleted;

        private readonly BackgroundWorker _worker;
        private readonly MainForm _view;
        private RunOnce _once;
        private Settings _settings;
        private readonly System.Timers.Timer _timer;
        private readonly Updater _updater;

        private Server _server;

        protected virtual void OnStopCompleted(StopEventArgs e)
        {
            StopCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// The order matters here. Settings and branch must be final before ProcessHandler and the
        /// updater are configured. Leftover instances are killed before anything is launched, so
        /// the first worker run starts from a clean state. If no config can be obtained,
        /// LoadSettings throws and MainForm exits the application.
        /// </summary>
        public Controller(MainForm view)
        {
            _view = view;
            _settings = LoadSettings();
            // branch.txt in the data folder overrides the configured branch. An empty result (no
            // file, an empty file or a failed CryptBuffer) leaves the setting unchanged.
            var branch = ReadBranch();
            if (!string.IsNullOrEmpty(branch))
            {
                _settings.Branch = branch;
                Logger.Debug("branch.txt found and set in config: " + branch);
            }
            
            // Progress reporting is enabled so that reports made through this worker reach
            // Worker_ProgressChanged and the form's bar.
            _worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true
            };
            _worker.DoWork += Worker_DoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_Completed;
            // Only subscribed when enabled; the handler restarts every managed process after a
            // display change.
            if (_settings.RestartOnResolutionChange)
            {
                SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            }

            Monitor.ProcessHandler.GetInstance().onMainExit += MainProcessExited;
            // The main executable is connected with true and keepalive entries below with false,
            // the same flag Launch later passes to Start.
            Monitor.ProcessHandler.GetInstance().Connect(_settings.Executable, true);
            Monitor.ProcessHandler.GetInstance().AlwaysRestart = _settings.AlwaysRestart;

            if(_settings.Monitoring)
            {
                var list = LoadKeepAlive();

                if(list?.Count > 0)
                {
                    foreach (var file in list)
                    {
                        Monitor.ProcessHandler.GetInstance().Connect(file, false);
                    }
                }
            }

            // Clears leftovers from a previous session: tracked processes first, then every
            // executable GetExecutablesFromDirectory finds. Errors from the scan are swallowed so
            // startup continues.
            Monitor.ProcessHandler.GetInstance().KillAll();

            try
            {
                foreach (var executable in Monitor.ProcessHandler.GetExecutablesFromDirectory(true))
                {
                    Monitor.ProcessHandler.ForceKill(executable);
                }
            }
            catch
            {
                // ignored
            }

            // The updater works on the data folder. SetWorker hands it this BackgroundWorker,
            // whose progress reporting is turned on above.
            _updater = new Updater(Directory.GetCurrentDirectory() + TargetDirectory);
            _updater.Initialize(_settings.Repository, _settings.Branch, _settings.Username, _settings.Password);
            _updater.SetWorker(_worker);

            // updates.json is the store RunOnce is given; RunUpdates asks it through ShouldRun
            // before each script.
            _once = new RunOnce("./updates.json");

            // Initial 600000 ms (10 minutes). The timer is not started here; Worker_Completed
            // starts it and overwrites the interval first.
            _timer = new System.Timers.Timer()
            {
                Interval = 10 * 60 * 1000
            };
            _timer.Elapsed += TimerOnElapsed;

            // If the local HTTP server cannot be created, the failure is logged and the launcher
            // runs without remote shutdown or restart.
            try
            {
                _server = new Server();
                _server.ListenAsync();
                _server.OnRequest += _server_OnRequest;
            }
            catch (NotSupportedException ex)
            {
                Logger.Error($"HTTP server not supported on this machine: {ex}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error starting HTTP server: {ex}");
            }
        }

        /// <summary>
        /// Matches the raw URL exactly, so /restart?x=1 falls to the default branch and is only
        /// logged. It runs after Server has already sent its empty 200 reply.
        /// </summary>
        private void _server_OnRequest(object sender, OnRequestEventArgs e)
        {
            var url = e.Context.Request.RawUrl;

            switch (url)
            {
                case "/shutdown":
                    Logger.Debug("/shutdown invoked");
                    Stop(ShutdownType.Shutdown);
                    break;
                case "/restart":
                    Logger.Debug("/restart invoked");
                    Restart();
                    break;
                default:
                    Logger.Debug("Unknown request invoked: " + url);
                    break;
            }
        }

        /// <summary>
        /// Ignored while a run is in progress, which also absorbs timer ticks that arrive during a
        /// long update.
        /// </summary>
        public void Start()
        {
            if(_worker.IsBusy)
            {
                return;
            }
            _worker.RunWorkerAsync();
        }
        /// <summary>
        /// Unlike Start, it kills every tracked and directory executable before the run, so the
        /// next completion relaunches them from scratch. Does nothing while the worker is busy.
        /// </summary>
        public void Restart()
        {
            if (_worker.IsBusy) 
            {
                return;
            }

            Monitor.ProcessHandler.GetInstance().KillAll();
            foreach (var executable in Monitor.ProcessHandler.GetExecutablesFromDirectory(true))
            {
                Monitor.ProcessHandler.ForceKill(executable);
            }
            _worker.RunWorkerAsync();
        }
        /// <summary>
        /// The timer is stopped first so no new run begins. If a run is in progress, the type is
        /// stored and Worker_Completed calls Stop again with it. StopCompleted is therefore raised
        /// only after the worker has finished.
        /// </summary>
        public void Stop(ShutdownType type)
        {
            _timer.Stop();
            if(_worker.IsBusy)
            {
                _exit = type;
                return;
            }
            _server?.Stop();
            Logger.Debug("Killing all processes...");
            Monitor.ProcessHandler.GetInstance().KillAll();
            foreach (var executable in Monitor.ProcessHandler.GetExecutablesFromDirectory(true))
            {
                Monitor.ProcessHandler.ForceKill(executable);
            }

            OnStopCompleted(new StopEventArgs()
            {
                Type = type
            });
        }

        /// <summary>
        /// Runs on the worker thread. A changed branch.txt re-initializes the updater before
        /// fetching. A non-empty error string from Fetch aborts the run. An update is applied only
        /// when IsUpdated returns a non-empty description.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var branch = ReadBranch();
            if (!string.IsNullOrEmpty(branch) && branch != _settings.Branch)
            {
                Logger.Debug("branch.txt found and set in config: " + branch);
                _settings.Branch = branch;
                _updater.Initialize(_settings.Repository, _settings.Branch, _settings.Username, _settings.Password);
            }
            
            Logger.Debug("Checking for updates");
            try
            {
                var error = _updater.Fetch();
                if (!string.IsNullOrEmpty(error))
                {
                    Logger.Error("Error fetching: " + error);
                    return;
                }
            }
            catch (NotFoundException)
            {
                // The repository is closed before its .git folder is deleted. Stop(Update) is
                // called while the worker is still busy, so it only records Update in _exit.
                // Worker_Completed then completes the stop, and MainForm starts Updater.exe.
                Logger.Debug("Corrupted git detected. Resetting .git and restarting...");
                _updater.Close();
                var systemPath = Directory.GetCurrentDirectory() + TargetDirectory;
                var gitPath = systemPath + ".git";
                Directory.Delete(gitPath, true);

                Stop(ShutdownType.Update);
                return;
            }
            catch (LibGit2SharpException ex)
            {
                // A connection failure is only logged, and the run goes on to IsUpdated with what
                // is already local. Any other git error is rethrown and arrives in
                // Worker_Completed as e.Error.
                if (ex.ToString()?.Contains("failed to send request") == true)
                {
                    Logger.Debug("Error connecting to the update server during Fetch. Check internet connectivity.");
                }
                else
                {
                    throw ex;
                }
            }
            

            var update = _updater.IsUpdated();
            if (string.IsNullOrEmpty(update))
            {
                Logger.Debug("No update is needed");
                return;
            }

            Logger.Debug("Repository has changed: " + update);
            // The form is hidden between runs. It is shown through Invoke because this code runs
            // off the UI thread.
            if (!_view.Visible)
            {
                _view.Invoke(new Action(() =>
                {
                    _view.Show();
                    _view.SetProgress(0);
                    _view.BringToFront();
                }));
            }
            // Tracked processes are stopped before Update touches their files; Worker_Completed
            // relaunches them afterwards.
            Monitor.ProcessHandler.GetInstance().KillAll();
            //wait for proper process kill
            System.Threading.Thread.Sleep(1000);
            _updater.Update();
        }

        /// <summary>
        /// Raised on the thread that started the worker; each report moves the bar and sets the
        /// label.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            _view.SetProgress(e.ProgressPercentage);
            _view.SetLabel("Updating...");
        }

        /// <summary>
        /// A pending shutdown wins over everything. Under monitoring, a first failed run schedules
        /// a one-minute retry and a second adds a force kill. Any other case falls through to the
        /// normal path, including a third failure or a failure without monitoring.
        /// </summary>
        private void Worker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_exit != ShutdownType.None)
            {
                Stop(_exit);
                return;
            }

            if(e.Error != null)
            {
                velneRex.Logger.Error($"Worker exception thrown: {e.Error}");
                velneRex.Logger.Debug($"Checking for updates failed.");

                if (_settings.Monitoring && (!firstError))
                {
                    firstError = true;
                    _timer.Stop();
                    _timer.Interval = 60 * 1000;
                    _timer.Start();

                    velneRex.Logger.Debug($"Retrying in 1 minute.");
                    return;
                }
                else if (_settings.Monitoring && !forceKilled)
                {

                    velneRex.Logger.Debug($"Force killing all executables found in path and trying again in 1 minute...");
                    Monitor.ProcessHandler.GetInstance().KillAll();
                    foreach (var executable in Monitor.ProcessHandler.GetExecutablesFromDirectory(true))
                    {
                        Monitor.ProcessHandler.ForceKill(executable);
                    }

                    forceKilled = true;
                    _timer.Stop();
                    _timer.Interval = 60 * 1000;
                    _timer.Start();

                    return;
                }
            }
            // Reaching this point resets the escalation, so the next failure starts again with a
            // plain retry.
            firstError = false;
            forceKilled = false;
            _view.Invoke(new Action(() => {
                _view.SetProgress(100);
                _view.SetLabel("Checking for updates...");
            }));

            // Pending update scripts run before the main executable is launched. A failing script
            // stops the remaining scripts but not the launch.
            RunUpdates(Directory.GetCurrentDirectory() + TargetDirectory);

            Launch(_settings.Executable, true);

            // Without monitoring, the launcher exits right after starting the main executable, so
            // no timer or keepalive handling remains.
            if (!_settings.Monitoring)
            {
                System.Windows.Forms.Application.Exit();
                return;
            }

            var list = LoadKeepAlive();

            if (list?.Count > 0)
            {
                foreach (var file in list)
                {
                    if (!Launch(file, false))
                    {
                        Logger.Error("Error starting executable defined in keepalive.json: " + file);
                    }
                }

            }

            // Settings.Interval is in minutes, so 30 gives 1800000 ms. A failed run whose main
            // executable is not running is rechecked after one minute instead. The log divides
            // back to minutes.
            int interval = _settings.Interval * 60 * 1000;
            if (!Monitor.ProcessHandler.GetInstance().Running(_settings.Executable) && e.Error != null)
            {
                interval = 1 * 60 * 1000;
            }

            Logger.Debug($"Next update check will be in {interval / 60 / 1000} minute(s)");
            // Since Elapsed only calls Start, checks repeat at this interval until Stop halts the
            // timer.
            _timer.Interval = interval;
            _timer.Enabled = true;
            _view.Invoke(new Action(() =>
            {
                _view.Hide();
            }));
            Logger.Debug("Checking for update finished");
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            Start();
        }

        /// <summary>
        /// Picks the first file in the current directory ending in .config and throws if there is
        /// none. A corrupt local file is logged and left null so the network copy can fill in. The
        /// URL is the bucket endpoint plus the local file name: ./Launcher.exe.config maps to
        /// .../configs/Launcher.exe.config. A non-null network result replaces the local settings
        /// and is written back. Network errors are only logged, and the method throws if neither
        /// source produced settings.
        /// </summary>
        private static Settings LoadSettings()
        {
            var configFile = "";
            var files = Directory.GetFiles(".");
            foreach (var file in files)
            {
                if(file.EndsWith(".config"))
                {
                    configFile = file;
                    break;
                }
            }
            if(string.IsNullOrEmpty(configFile))
            {
                throw new Exception("Error finding .config file in the current executable directory");
            }
            Settings settings = null;
            try
            {
                settings = Settings.Read(configFile);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Local config is corrupt. Attempting to get from the network: {0}", ex));
            }
            
            try
            {
                var bucket = _bucket;
                if (File.Exists("bucket.txt"))
                {
                    bucket = File.ReadAllText("bucket.txt").Trim();
                    Logger.Debug("Using bucket from bucket.txt: " + bucket);
                }

                var networkEndPoint= $"https://{bucket}.s3-eu-west-1.amazonaws.com/configs/";
                var networkConfigFile = Path.GetFileName(configFile);
                
                // The second argument is the local config path only when the local read succeeded,
                // otherwise empty.
                var networkSettings = Settings.ReadFromNetwork(networkEndPoint + networkConfigFile, settings != null ? configFile : "");
                if (networkSettings != null)
                {
                    settings = networkSettings;
                }

                if (!Settings.Write(configFile, settings))
                {
                    Logger.Error($"Could not write settings to {configFile}");
                }

                Logger.Debug("Using network settings from endpoint: " + networkEndPoint + networkConfigFile);
              
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error loading settings from network: {0}", ex));
            }
            
            if (settings == null)
            {
                throw new Exception("Unable to load config");
            }

            Logger.Debug("Settings loaded");
            return settings;
        }
        /// <summary>
        /// Resolves the name under the data folder, so a.exe becomes &lt;current
        /// dir&gt;/data/a.exe. Returns false without starting anything if that file is missing.
        /// main is passed through unchanged to ProcessHandler.Start.
        /// </summary>
        private static bool Launch(string executable, bool main)
        {
            var current = Directory.GetCurrentDirectory();
            var target = current + TargetDirectory + executable;
            if(!File.Exists(target))
            {
                Logger.Error("Error finding executable in current git repository: " + executable);
                return false;
            }
            Monitor.ProcessHandler.GetInstance().Start(target, main);
            return true;
        }

        /// <summary>
        /// Registered on ProcessHandler in the constructor. It kills every managed process and then
        /// closes the whole application.
        /// </summary>
        private static void MainProcessExited()
        {
            Monitor.ProcessHandler.GetInstance().KillAll();
            Logger.Debug("Shutting down");
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// keepalive.json must be a JSON array of paths relative to the data folder, such as
        /// ["a.exe","tools/b.exe"]. A missing, empty or unparsable file returns null, which callers
        /// treat as no extra executables.
        /// </summary>
        static List<string> LoadKeepAlive()
        {
            var file = Directory.GetCurrentDirectory() + TargetDirectory + "keepalive.json";
            if(!File.Exists(file))
            {
                Logger.Debug($"No additional executables will be running because keepalive.json is missing at: {file}");
                return null;
            }
            var content = File.ReadAllText(file);
            if (string.IsNullOrEmpty(content))
            {
                Logger.Debug($"No additional executables will be running because keepalive.json is empty.");
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<List<string>>(content);
            }
            catch (Exception ex)
            {
                Logger.Debug($"No additional executables will be running because parsing keepalive.json went wrong: {ex}");
            }
            return null;
        }

        /// <summary>
        /// Runs scripts from the updates folder under path in file-name order, so 01.cmd runs
        /// before 02.cmd. Files that ShouldRun rejects are skipped. Each script passes through
        /// CryptFile before Run and again after it, on both the success and the failure branch. The
        /// first failed Run stops the remaining scripts.
        /// </summary>
        void RunUpdates(string path)
        {
            var updatesDir = path + "updates\\";
            if(!Directory.Exists(updatesDir))
            {
                return;
            }

            var files = Directory.EnumerateFiles(updatesDir).OrderBy(filename => filename).ToList();

            if(files.Count <= 0)
            {
                return;
            }

            foreach (var filePath in files)
            {
                if (_once.ShouldRun(filePath))
                {
                    // Decrypt runnable

                    Encrypter.CryptFile(filePath);

                    if (!_once.Run(filePath, path))
                    {
                        // Encrypt runnable back

                        Encrypter.CryptFile(filePath);

                        Logger.Error("Stopped executing the rest of the tasks because of failed process: " + filePath);
                        return;
                    }

                    // Encrypt runnable back

                    Encrypter.CryptFile(filePath);
                }
            }
        }

        /// <summary>
        /// Reads branch.txt as ASCII, passes the bytes through CryptBuffer in place and returns the
        /// result. Returns empty when the file is missing, is empty, or CryptBuffer reports
        /// failure.
        /// </summary>
        string ReadBranch()
        {
            var path = Directory.GetCurrentDirectory() + TargetDirectory;
            
            if (File.Exists(path + "branch.txt"))
            {
                var branch = File.ReadAllText(path + "branch.txt");
                if (string.IsNullOrEmpty(branch))
                {
                    return "";
                }
                var bytes = System.Text.Encoding.ASCII.GetBytes(branch);
                if(!Encrypter.CryptBuffer(bytes))
                {
                    Logger.Error("Could not decrypt branch.txt");
                    return "";
                }

                return System.Text.Encoding.ASCII.GetString(bytes);
            }

            return "";
        }

        /// <summary>
        /// Restarts every process the handler manages; the worker and the timer are not involved.
        /// </summary>
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            Logger.Debug("Resolution changed, restarting player and keep alive applications.");
            ProcessHandler.GetInstance().RestartAll();
        }
    }
}
