/*
 * Keeps a registry of launched or reattached processes, keyed by executable string, each flagged
 * as the main application or a keep-alive one. Start and Connect add an entry and subscribe
 * OnExit. OnExit removes the entry and either schedules a restart after ten seconds or, when the
 * main application ends with code 0 and AlwaysRestart is off, calls onMainExit. Kill unsubscribes
 * and removes the entry before killing, so a deliberate kill never triggers that restart.
 * ForceKill and GetExecutablesFromDirectory are static and work on the operating system and disk,
 * not on the registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using velneRex;

namespace Launcher.Monitor
{
    public class ProcessHandler
    {
        /// <summary>
        /// Called from OnExit only when the main entry exits with code 0 and AlwaysRestart is
        /// false.
        /// </summary>
        public ExitEvent onMainExit;

        private bool _alwaysRestart;

        /// <summary>
        /// When true, OnExit restarts every exited entry, including a main one that ended with code
        /// 0.
        /// </summary>
        public bool AlwaysRestart
        {
            private get => _alwaysRestart;
            set
            {
                _alwaysRestart = value;
                Logger.Debug($"AlwaysRestart set to {value}");
            }
        }

        private static ProcessHandler _instance;
        // Exit handlers change the list from thread-pool threads, so it is a concurrent one.
        private readonly IDictionary<string, ProcessCollection> _running;

        /// <summary>
        /// Creates the single instance on first call and returns the same one afterwards.
        /// </summary>
        public static ProcessHandler GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ProcessHandler();
            }
            return _instance;
        }

        private ProcessHandler()
        {
            _running = new ConcurrentDictionary<string, ProcessCollection>();
        }

        /// <summary>
        /// Returns 0 when any main entry is already tracked and main is requested, or when the
        /// process could not be started or has already exited. Returns the tracked process's Id
        /// when that executable is still running.
        /// </summary>
        public int Start(string executable, bool main)
        {
            if (main && MainExists())
            {
                return 0;
            }
            if (Running(executable))
            {
                return _running[executable].process.Id;
            }
            var p = Process.Start(executable);
            if (p == null || p.HasExited)
            {
                return 0;
            }
            // Tracked and subscribed before events are enabled, so an exit at once still finds its entry.
            _running.Add(executable, new ProcessCollection(p, main));
            p.Exited += OnExit;
            p.EnableRaisingEvents = true;
            if (main)
            {
                Logger.Debug("Started main application: " + executable);
            }
            else
            {
                Logger.Debug("Started keep alive application: " + executable);
            }
            return p.Id;
        }

        /// <summary>
        /// An untracked executable gives false. A tracked one reports its process's HasExited
        /// state.
        /// </summary>
        public bool Running(string executable)
        {
            if (!_running.ContainsKey(executable))
            {
                return false;
            }
            return !_running[executable].process.HasExited;
        }

        /// <summary>
        /// Untracked gives -1. For a tracked process still running, Process.ExitCode throws.
        /// </summary>
        public int ExitCode(string executable)
        {
            if (!_running.ContainsKey(executable))
            {
                return -1;
            }
            return _running[executable].process.ExitCode;
        }

        public bool Connect(string executable, bool main)
        {
            // ChangeExtension with null strips the extension, e.g. "app.exe" becomes "app", which
            // is the name form GetProcessesByName matches.
            Process[] processes = Process.GetProcessesByName(Path.ChangeExtension(executable, null));
            if (processes.Length == 0)
            {
                return false;
            }
            foreach (var process in processes)
            {
                // Only copies whose path contains the current folder count; same-named programs
                // elsewhere are left alone.
                // MainModule throws for a copy that cannot be accessed; such a copy is skipped, as in ForceKill.
                string fileName;
                try
                {
                    fileName = process.MainModule.FileName;
                }
                catch (Exception)
                {
                    continue;
                }
                if (fileName.Contains(Directory.GetCurrentDirectory()))
                {
                    // Only the first matching copy is attached and gives true. If the executable
                    // is already tracked, every copy is passed over and the result is false.
                    if (!_running.ContainsKey(executable))
                    {
                        _running.Add(executable, new ProcessCollection(process, main));
                        process.Exited += OnExit;
                        process.EnableRaisingEvents = true;
                        Logger.Debug("Reattached to already running application: " + executable);
                        return true;
                    }
                }
            }
            return false;
        }

        public void KillAll()
        {
            // Keys are copied first because Kill removes entries from the dictionary during the
            // loop.
            foreach (var p in _running.Keys.ToList())
            {
                Logger.Debug("Killing " + p + "...");
                Kill(p);
            }
        }

        public void Kill(string executable)
        {
            if (!_running.ContainsKey(executable))
            {
                return;
            }
            Process p = _running[executable].process;
            // Unsubscribing and removing before Kill means OnExit will not fire for this process,
            // and so will not schedule a restart.
            p.Exited -= OnExit;
            _running.Remove(executable);
            if (p.HasExited)
            {
                p.Dispose();
                return;
            }
            p.Kill();
            // Blocks until the process is gone, so a Start that follows, as in RestartAll, does
            // not overlap the old copy.
            p.WaitForExit();
            p.Dispose();
        }

        public void RestartAll()
        {
            foreach (var p in _running.Keys.ToList())
            {
                // The flag is read before Kill, because Kill removes the entry that holds it. Once
                // the main entry is removed, MainExists no longer blocks Start.
                bool main = _running[p].main;
                Kill(p);
                Start(p, main);
            }
        }

        /// <summary>
        /// Acts on every same-named process in the current folder, tracked or not. A copy whose
        /// MainModule or Kill throws is skipped silently.
        /// </summary>
        public static void ForceKill(string executable)
        {
            var processes = Process.GetProcessesByName(Path.ChangeExtension(executable, null));
            if (processes.Length == 0)
            {
                return;
            }
            foreach (var process in processes)
            {
                try
                {
                    string fileName = process.MainModule.FileName;
                    if (!fileName.Contains(Directory.GetCurrentDirectory()))
                    {
                        continue;
                    }
                    Logger.Debug("Force killing " + executable);
                    process.Kill();
                    process.WaitForExit();
                    process.Dispose();
                }
                catch (Exception)
                {
                    //ignored
                }
            }
        }

        public static IEnumerable<string> GetExecutablesFromDirectory(bool recursive = false)
        {
            SearchOption option = SearchOption.TopDirectoryOnly;
            if (recursive)
            {
                option = SearchOption.AllDirectories;
            }
            // Returns bare names from the data subfolder, e.g. data\tool.exe gives "tool". With
            // recursive set, files in nested folders also yield only their bare names.
            var paths = Directory.GetFiles(Directory.GetCurrentDirectory() + "\\data\\", "*.exe", option)
                .Select(fileName => Path.GetFileNameWithoutExtension(fileName)).ToArray().AsEnumerable();
            foreach (var item in paths) yield return item;
        }

        private void OnExit(object sender, EventArgs e)
        {
            // Runs on a thread-pool thread. The matching entry is found by object identity, not by
            // name.
            Process p = sender as Process;
            foreach (var entry in _running)
            {
                if (ReferenceEquals(p, entry.Value.process))
                {
                    // The exit code is read before Dispose, because a disposed Process no longer
                    // gives it.
                    int exitCode = p?.ExitCode ?? 2;
                    _running.Remove(entry.Key);
                    p.Dispose();
                    if (AlwaysRestart)
                    {
                        if (entry.Value.main)
                        {
                            Logger.Debug($"Main application died with exit code {exitCode}, restarting: {entry.Key}");
                        }
                        else
                        {
                            Logger.Debug($"KeepAlive application died with exit code {exitCode}, restarting: {entry.Key}");
                        }
                        // The lambda captures the entry's key and flag, so after a 10000 ms
                        // (ten-second) delay Start runs on a pool thread with the same arguments.
                        TaskEx.Delay(10000).ContinueWith(t => Start(entry.Key, entry.Value.main));
                        return;
                    }
                    // Without AlwaysRestart, a keep-alive entry restarts on any code and a main
                    // one on non-zero codes. For example, main exiting with 3 is restarted ten
                    // seconds later, while main exiting with 0 falls through to onMainExit.
                    if (!entry.Value.main || exitCode != 0)
                    {
                        if (entry.Value.main)
                        {
                            Logger.Debug($"Main application died with non-zero exit code {exitCode}, restarting: {entry.Key}");
                        }
                        else
                        {
                            Logger.Debug($"KeepAlive application died with non-zero exit code {exitCode}, restarting: {entry.Key}");
                        }
                        TaskEx.Delay(10000).ContinueWith(t => Start(entry.Key, entry.Value.main));
                        return;
                    }
                    Logger.Debug("Main application died with a zero exit code.");
                    onMainExit();
                    return;
                }
            }
            // Kill or RestartAll removed it after its exit was raised; nothing is left to restart.
            Logger.Error("Could not find exited process in running list");
        }

        /// <summary>
        /// Counts an entry as main by its flag alone, even if its process has exited.
        /// </summary>
        private bool MainExists()
        {
            foreach (var entry in _running)
            {
                if (entry.Value.main)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pairs a process with its main flag. Being a struct, it is copied into lambdas and loops
        /// by value.
        /// </summary>
        private readonly struct ProcessCollection
        {
            public readonly Process process;
            public readonly bool main;

            public ProcessCollection(Process p, bool main)
            {
                process = p;
                this.main = main;
            }
        }
    }
}
