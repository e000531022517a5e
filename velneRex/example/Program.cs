using System;
using velneRex;
using velneRex.Once;

namespace Example
{
    /// <summary>
    /// A short example of the library, used as a program other than the launcher would use it: it brings the
    /// current folder up to the newest version of a type in the bucket, then runs a folder's tasks once.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Updater.exe <bucket> <type> <version> [tasks folder]");
                return 1;
            }

            Logger.Init("example");
            velneRex.Updater.Updater.Bucket = args[0];
            var (version, downloadLinks, removeFiles) = velneRex.Updater.Updater.Check(args[1], args[2]);
            if (string.IsNullOrEmpty(version))
            {
                Console.WriteLine("No update: " + args[2] + " is the newest " + args[1] + " version");
            }
            else
            {
                Console.WriteLine("Updating " + args[1] + " " + args[2] + " -> " + version);
                velneRex.Updater.Updater.OnFileUpdate += (sender, e) => Console.WriteLine("Updated " + e.Name);
                velneRex.Updater.Updater.Update(downloadLinks, removeFiles);
            }

            if (args.Length > 3)
            {
                new RunOnce("updates.json").RunAll(args[3]);
                Console.WriteLine("Ran the tasks of " + args[3] + " (see updates.json)");
            }
            return 0;
        }
    }
}
