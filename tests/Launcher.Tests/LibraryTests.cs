/*
 * Unit tests of the velneRex library the launcher uses. They cover log file location and rotation,
 * in-place crypting of buffers and files, and the once-only record kept in a JSON file. They also
 * cover ordered one-time task runs, and the updater's manifest check and its update with rollback.
 * Bucket serves manifests and files for the updater tests, and Site gives them a working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using velneRex;
using velneRex.Encrypter;
using velneRex.Once;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>velneRex: Logger, Encrypter, Once and RunOnce, Updater.</summary>
    public class LibraryTests
    {
        [Fact]
        public void LoggerKeepsFiveFilesOfAKindAndAppends()
        {
            var app = "logger-" + Guid.NewGuid().ToString("N");
            Logger.Init(app);
            // Creates five old debug logs dated 10 to 6 days back. After the next Init the oldest,
            // old0, is gone, and five debug files remain including the current one.
            for (int i = 0; i < 5; i++)
            {
                var old = Path.Combine(Logger.location, app + "_debuglog_old" + i + ".txt");
                File.WriteAllText(old, "");
                File.SetLastWriteTime(old, DateTime.Now.AddDays(i - 10));
            }
            Logger.Init(app);
            Logger.Debug("one");
            Logger.Debug("two");
            Logger.Error("three");

            // Logs live under the temp path in velneRex/logs/<app>.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "velneRex/logs", app), Path.GetFullPath(Logger.location).TrimEnd('/'));
            Assert.False(File.Exists(Path.Combine(Logger.location, app + "_debuglog_old0.txt")));
            Assert.Equal(5, Directory.GetFiles(Logger.location, "*debug*").Length);
            var debug = File.ReadAllLines(Path.Combine(Logger.location, app + "_debug" + Logger.fileNameEnd));
            // Each Debug call appends a line ending in " : " and the message, so the second line
            // holds "two".
            Assert.EndsWith(" : two", debug[1]);
            Assert.Single(Directory.GetFiles(Logger.location, "*error*"));
            // Restores the logger name Helpers set, for the tests that follow.
            Logger.Init("launcher-tests");
        }

        [Fact]
        public void EncrypterCryptsInPlaceAndFailsOnEmpty()
        {
            var buffer = System.Text.Encoding.ASCII.GetBytes("{\"a\":1}");
            Assert.True(Encrypter.CryptBuffer(buffer));
            // Crypting changes the bytes in place. Applying it again, here through CryptFile on
            // the saved bytes, restores the original text.
            Assert.Equal((byte)('{' ^ 'a'), buffer[0]);
            var file = Path.Combine(Helpers.TempFolder(), "file");
            File.WriteAllBytes(file, buffer);
            Assert.True(Encrypter.CryptFile(file));
            Assert.Equal("{\"a\":1}", File.ReadAllText(file));

            // Empty input gives false for both a buffer and a file.
            Assert.False(Encrypter.CryptBuffer(new byte[0]));
            File.WriteAllText(file, "");
            Assert.False(Encrypter.CryptFile(file));
        }

        [Fact]
        public void OnceRecordsAttemptsInItsFile()
        {
            var file = Path.Combine(Helpers.TempFolder(), "once.json");
            var once = new Once(file);
            // Attempt is true only the first time for a key, and the record lives in the file, so
            // a new Once on that file also refuses. Undo succeeds once and returns false when
            // nothing is recorded.
            Assert.True(once.Attempt("a"));
            Assert.False(once.Attempt("a"));
            Assert.False(new Once(file).Attempt("a"));
            Assert.True(once.Undo("a"));
            Assert.False(once.Undo("a"));
            Assert.True(new Once(file).Attempt("a"));
        }

        [Fact]
        public void RunOnceRunsInOrderAndStopsAtTheFirstFailure()
        {
            var folder = Helpers.TempFolder();
            var tasks = Path.Combine(folder, "tasks");
            foreach (var name in new[] { "3", "1", "2" })
                Helpers.Script(Path.Combine(tasks, name), $"echo {name} >> '{folder}/ran'\n[ {name} != 2 ]");
            var file = Path.Combine(folder, "once.json");
            var runOnce = new RunOnce(file);

            // ShouldRun only checks; it stays true until RunAll records a success.
            Assert.True(runOnce.ShouldRun(Path.Combine(tasks, "1")));
            Assert.True(runOnce.ShouldRun(Path.Combine(tasks, "1")));
            runOnce.RunAll(tasks);
            // Runs in name order, 1 then 2, and stops at 2's failure. Afterwards 1 is recorded as
            // done and 2 is not.
            Assert.Equal("1\n2\n", File.ReadAllText(Path.Combine(folder, "ran")));
            Assert.False(runOnce.ShouldRun(Path.Combine(tasks, "1")));
            Assert.True(runOnce.ShouldRun(Path.Combine(tasks, "2")));

            // With 2 fixed, a fresh RunOnce on the same file skips 1 and runs 2, then 3.
            File.WriteAllText(Path.Combine(tasks, "2"), "#!/bin/sh\n");
            new RunOnce(file).RunAll(tasks);
            Assert.Equal("1\n2\n3\n", File.ReadAllText(Path.Combine(folder, "ran")));
        }

        [Fact]
        public void UpdaterChecksTheNewestVersion()
        {
            using (var bucket = new Bucket())
            {
                bucket.Put("app/updates.json", "{\"3\":{\"a.txt\":\"" + bucket.Url("3/a.txt") + "\",\"b.txt\":\"" + bucket.Url("3/b.txt") +
                    "\"},\"2\":{\"a.txt\":\"" + bucket.Url("2/a.txt") + "\"},\"1\":{\"a.txt\":\"" + bucket.Url("1/a.txt") + "\",\"old.txt\":\"" + bucket.Url("1/old.txt") + "\"}}");
                Assert.NotEqual("", velneRex.Updater.Updater.GetModified("app"));

                // From version 1 the newest version, 3, is chosen. Links are version 3's files,
                // and remove lists old.txt, which version 1 has and version 3 lacks; a.txt is in
                // both, so it stays.
                var (version, links, remove) = velneRex.Updater.Updater.Check("app", "1");
                Assert.Equal("3", version);
                Assert.Equal(new[] { bucket.Url("3/a.txt"), bucket.Url("3/b.txt") }, links);
                Assert.Equal(new[] { "old.txt" }, remove);
                // When already at the newest version, Check returns an empty version.
                Assert.Equal("", velneRex.Updater.Updater.Check("app", "3").version);
            }
        }

        [Fact]
        public void UpdaterUpdatesAndRevertsOnFailure()
        {
            using (var bucket = new Bucket())
            using (new Site())
            {
                bucket.Put("3/a.txt", "new a");
                bucket.Put("3/b.txt", "new b");
                var links = new List<string> { bucket.Url("3/a.txt"), bucket.Url("3/b.txt") };
                var updated = new List<string>();
                // OnFileUpdate is static, so the handler is removed in finally to keep other tests
                // unaffected.
                EventHandler<velneRex.Updater.OnFileUpdateEventArgs> onFileUpdate = (sender, e) => updated.Add(e.Name);
                velneRex.Updater.Updater.OnFileUpdate += onFileUpdate;
                try
                {
                    File.WriteAllText("a.txt", "old a");
                    File.WriteAllText("old.txt", "");
                    // Files land in the working folder under the last part of each link, and
                    // old.txt is deleted.
                    velneRex.Updater.Updater.Update(links, new List<string> { "old.txt" });
                    Assert.Equal(new[] { "a.txt", "b.txt" }, updated);
                    Assert.Equal("new b", File.ReadAllText("b.txt"));
                    Assert.False(File.Exists("old.txt"));

                    File.WriteAllText("a.txt", "old a");
                    Directory.CreateDirectory("folder");
                    // Deleting a directory named in the remove list fails, and the update is
                    // rolled back: a.txt holds its old text again.
                    Assert.ThrowsAny<Exception>(() => velneRex.Updater.Updater.Update(links, new List<string> { "folder" }));
                    Assert.Equal("old a", File.ReadAllText("a.txt"));
                }
                finally
                {
                    velneRex.Updater.Updater.OnFileUpdate -= onFileUpdate;
                }
            }
        }
    }
}
