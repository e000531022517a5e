/*
 * Writes timestamped lines to per-application debug and error text files under the user temp
 * folder, and prunes old ones. Init must run first: it fills the shared static settings, creates
 * the folder, fixes one timestamp suffix for this run's file names and removes the oldest file of
 * each type once the limit is reached. Debug and Error then append to this run's files through
 * Write.
 */
using System;
using System.Diagnostics;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace velneRex
{
    public static class Logger
    {
        public static string app;
        public static int amountOfLogFiles;
        public static string location;
        public static string fileNameEnd;
        /// <summary>
        /// Set once in Init, so every write of one run goes to the same pair of files.
        /// </summary>
        public static string fileTimeStamp;
        public static string timeStampFormat;

        /// <summary>
        /// Init's the logger
        /// </summary>
        /// <param name="appname">Name of the application (used for naming folder and logfiles)</param>
        public static void Init(string appname)
        {
            app = appname;
            amountOfLogFiles = 5;
            timeStampFormat = "yy-MM-dd_HH-mm-ss";
            location = Path.GetTempPath() + @"velneRex\logs\" + app + @"\";

            if (!Directory.Exists(location))
            {
                Directory.CreateDirectory(location);
            }

            fileTimeStamp = DateTime.Now.ToString(timeStampFormat);
            fileNameEnd = "log_" + fileTimeStamp + ".txt";

            // Runs before this run writes anything, so with the limit of 5 and five existing error
            // files, one is deleted and this run's new file brings the count back to five.
            DeleteLast("error");
            DeleteLast("debug");
        }

        /// <summary>
        /// Deletes the oldest logfile of the given type
        /// </summary>
        /// <param name="type">The type of the logfile</param>
        private static void DeleteLast(string type)
        {
            var files = Directory.GetFiles(location);

            DateTime dt = DateTime.Now;
            string oldestFile = "";

            int count = 0;

            foreach (string file in files)
            {
                if (file.Contains(type))
                {
                    count++;
                    DateTime lastWriteTime = File.GetLastWriteTime(file);

                    // The search starts from the current time, so only files written before now
                    // can be picked, and the earliest one wins.
                    if (lastWriteTime < dt)
                    {
                        dt = lastWriteTime;
                        oldestFile = file;
                    }
                }
            }

            if(count >= amountOfLogFiles)
            {
                File.Delete(oldestFile);
            }
        }

        /// <summary>
        /// Write text to the logfile
        /// </summary>
        /// <param name="text">Text to write to log file</param>
        /// <param name="type">Type of the logfile</param>
        private static void Write(string text, string type)
        {
            // For app X and type error this builds X_errorlog_ followed by the yy-MM-dd_HH-mm-ss
            // stamp and .txt, with no separator between the type and log_.
            File.AppendAllText(
                location + app + "_" + type + fileNameEnd,
                DateTime.Now.ToString(timeStampFormat) + " : " + text + Environment.NewLine);
        }

        public static void Debug(string text)
        {
            Write(text, "debug");
        }

        public static void Error(string text)
        {
            Write(text, "error");
        }
    }

}
