/*
 * Keeps a JSON file of claimed identifiers, each with the time it was claimed, and uses it to run
 * each executable in a folder at most once. Once loads the whole file into a dictionary and
 * rewrites it on every change; Attempt claims an identifier and Undo releases it. RunOnce keys
 * claims by file name without folder, claims before starting a process and releases the claim when
 * the process cannot start, throws or exits nonzero, so a failed file is tried again on a later
 * run.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace velneRex.Once
{
    public class Once
    {
        private readonly string _file;
        private readonly Dictionary<string, string> _database;

        public Once(string file)
        {
            if(!File.Exists(file))
            {
                // A new empty file deserializes to null, which the check below replaces with an
                // empty dictionary.
                File.Create(file).Dispose();
            }

            _database = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));

            if(_database == null)
            {
                _database = new Dictionary<string, string>();
            }

            _file = file;
        }

        /// <summary>
        /// Returns true only when the identifier was new and the file was saved; a repeat returns
        /// false without touching the file.
        /// </summary>
        public bool Attempt(string identifier)
        {
            if (_database.ContainsKey(identifier))
                return false;

            _database.Add(identifier, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
            if (Write())
                return true;

            // Not written, so not kept in memory either.
            _database.Remove(identifier);
            return false;
        }

        public bool Undo(string identifier)
        {
            if (!_database.ContainsKey(identifier))
                return false;

            _database.Remove(identifier);
            return Write();
        }

        private bool Write()
        {
            try
            {
                File.WriteAllText(_file, JsonConvert.SerializeObject(_database, Formatting.Indented));
            }
            catch (Exception e)
            {
                Logger.Debug($"Error writing Once database: {e}");
                return false;
            }

            return true;
        }
    }

    public class RunOnce
    {
        private Once _once;

        public RunOnce(string file)
        {
            _once = new Once(file);
        }

        public void RunAll(string path)
        {
            if (!Directory.Exists(path))
                return;

            // Sorted by path so files run in name order, for example 01_a.exe before 02_b.exe; the
            // first failure stops the rest.
            var files = Directory.EnumerateFiles(path).OrderBy(filename => filename).ToList();

            if (files.Count <= 0)
                return;

            foreach (var file in files)
            {
                if (!Run(file))
                {
                    Logger.Error("Stopped executing the rest of the tasks because of failed process: " + file);
                    break;
                }
            }
        }

        /// <summary>
        /// Reports whether Run would start the file by claiming and then releasing it; it also
        /// returns false when the claim cannot be saved.
        /// </summary>
        public bool ShouldRun(string pathToFile)
        {
            var file = Path.GetFileName(pathToFile);

            if (!_once.Attempt(file))
                return false;

            _once.Undo(file);
            return true;
        }

        public bool Run(string pathToFile, string workingDirectory = "")
        {
            var file = Path.GetFileName(pathToFile);

            // An already claimed file counts as success, so RunAll moves on to the next one.
            if (!_once.Attempt(file))
                return true;

            ProcessStartInfo start = new ProcessStartInfo();

            if (!string.IsNullOrEmpty(workingDirectory))
            {
                start.WorkingDirectory = workingDirectory;
            }

            start.FileName = pathToFile;

            try
            {
                Logger.Debug("Starting run once process: " + pathToFile);
                using (Process proc = Process.Start(start))
                {
                    if (proc == null)
                    {
                        _once.Undo(file);
                        Logger.Error("Starting process " + pathToFile + " failed.");
                        return false;
                    }

                    // Blocks until the process ends; the claim stays saved only for exit code 0.
                    proc.WaitForExit();

                    if (proc.ExitCode != 0)
                    {
                        _once.Undo(file);
                        Logger.Error($"The following program exited with error code: {pathToFile} [{proc.ExitCode}]");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Error when running process: {e}");
                _once.Undo(file);
                return false;
            }
        }
    }
}
