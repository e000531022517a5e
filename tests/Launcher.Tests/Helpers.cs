/*
 * Shared fixtures for the tests. They provide reflection helpers for private members, a bash
 * runner that fails the test on a non-zero exit, and polling and HTTP helpers. Site builds a
 * temporary site folder with settings and a git content repository, then makes it the working
 * folder. Bucket runs a local Python server that serves a folder as the bucket, and Running pumps
 * MainForm instances on one shared STA thread. Tests nest these in using blocks, so Dispose kills
 * leftover programs, stops the server, restores the working folder or shuts the form down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Launcher.Tests
{
    static class Helpers
    {
        public const string BucketName = "launcher-sample";
        /// <summary>
        /// Found once, by walking up from the test binaries to the folder that holds Launcher.slnx.
        /// Stubs, samples and built binaries are all located relative to it.
        /// </summary>
        public static readonly string Top = FindTop();
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static Helpers()
        {
            // Runs before any helper or test, so logging goes under this name; LibraryTests
            // switches back to it after using a name of its own.
            velneRex.Logger.Init("launcher-tests");
        }

        static string FindTop()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops the trailing slash BaseDirectory ends with. Without it,
            // GetDirectoryName would return the same folder and the loop would not climb.
            while (!File.Exists(Path.Combine(folder, "Launcher.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        /// <summary>Calls a method of an object, or a static one of a type, whatever its access.</summary>
        public static object Call(this object target, string name, params object[] args)
        {
            // A Type target means a static member, so Invoke gets a null instance. GetMethod by
            // name alone needs that name to have no overloads.
            var type = target as Type ?? target.GetType();
            try
            {
                return type.GetMethod(name, All).Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the called method's own exception, so asserts such as ThrowsAny see it
                // rather than the reflection wrapper.
                throw e.InnerException;
            }
        }

        public static T Field<T>(this object target, string name)
        {
            var type = target as Type ?? target.GetType();
            return (T)type.GetField(name, All).GetValue(target is Type ? null : target);
        }

        public static string Sh(string command)
        {
            // The whole command goes to bash -c inside double quotes, with its own double quotes
            // escaped; callers therefore quote paths with single quotes.
            var start = new ProcessStartInfo("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a child that fills the pipe from
                // blocking. Stderr is not redirected and passes through.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test, with the command as the message. Trimming drops
                // the trailing newline that commands such as pgrep print.
                Assert.True(process.ExitCode == 0, command);
                return output.Trim();
            }
        }

        public static void Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes a /bin/sh script with the body after the shebang and marks it executable, so
            // it can be started directly as a program or task.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Sh($"chmod +x '{path}'");
        }

        public static string TempFolder()
        {
            // Each call makes a fresh GUID-named folder under the temp path, so tests never share
            // files.
            var folder = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Polls every 100 ms and returns true as soon as the condition holds, or false once
            // the deadline passes; for example, 10 seconds allows about 100 checks.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static void Request(string path)
        {
            // The launcher is expected to answer /shutdown and /restart on port 12040. GetResponse
            // throws on an error status or after the 10 s timeout, which fails the test.
            var request = WebRequest.Create("http://localhost:12040" + path);
            request.Timeout = 10000;
            request.GetResponse().Close();
        }

        /// <summary>
        /// pgrep -n picks the newest process whose command line starts with /bin/sh and the
        /// executable, which is how scripts written by Script show up. When nothing matches, echo 0
        /// makes the result 0 rather than a failing exit.
        /// </summary>
        public static int Pid(string executable) => int.Parse(Sh("pgrep -n -f '^/bin/sh " + executable + "' || echo 0"));
    }

    /// <summary>
    /// A site folder made the working folder: the settings file, bucket.txt and a content repository made by
    /// stubs/make-content-repo.sh from a content folder. Dispose kills what the test left running.
    /// </summary>
    sealed class Site : IDisposable
    {
        public readonly string Folder = Helpers.TempFolder();
        public readonly string Content;
        public readonly string Repository;
        readonly string _previous = Directory.GetCurrentDirectory();

        public Site(string content = "sample/content", string settings = "")
        {
            // Content and Repository sit in the temp folder beside the site folder, so the site
            // folder holds only the settings, bucket.txt and what the launcher creates.
            Content = Path.Combine(Folder, "content");
            Repository = Path.Combine(Folder, "content.git");
            Helpers.Sh($"cp -r '{Helpers.Top}/{content}' '{Content}' && bash '{Helpers.Top}/stubs/make-content-repo.sh' '{Content}' '{Repository}'");
            // Folder is reassigned to the site subfolder here, so every later line and every
            // caller sees that path.
            Folder = Path.Combine(Folder, "site");
            Directory.CreateDirectory(Folder);
            // Later keys of settings win over the same keys before them.
            File.WriteAllText(Path.Combine(Folder, "launcher.config"), "{\"Repository\":\"" + Repository +
                "\",\"Branch\":\"master\",\"Executable\":\"main.exe\",\"Username\":\"u\",\"Password\":\"p\",\"Monitoring\":true,\"Interval\":240" + settings + "}");
            // bucket.txt ends with a newline, as a file saved by an editor does.
            File.WriteAllText(Path.Combine(Folder, "bucket.txt"), Helpers.BucketName + "\n");
            // Changes the working folder for the whole process, so relative paths such as
            // launcher.config, data and order.log resolve here. Dispose restores the folder saved
            // in _previous.
            Directory.SetCurrentDirectory(Folder);
        }

        public string Data(string file) => Path.Combine(Folder, "data", file);

        /// <summary>Commits the content folder as it is now to branch, through make-content-repo.sh's work.</summary>
        public void Push(string branch = "master")
        {
            // Rebuilds a repository from the current content in a .new copy, force-fetches its
            // master into branch of the real repository, then removes the copy.
            Helpers.Sh($"cd '{Content}' && rm -rf .git && bash '{Helpers.Top}/stubs/make-content-repo.sh' . '{Repository}.new' && " +
                       $"git -C '{Repository}' fetch -q -f '{Repository}.new' master:{branch} && rm -rf '{Repository}.new'");
        }

        public void Dispose()
        {
            // Kills every program the ProcessHandler singleton tracks before the working folder is
            // restored, so nothing a test started outlives it.
            Monitor.ProcessHandler.GetInstance().KillAll();
            Directory.SetCurrentDirectory(_previous);
        }
    }

    /// <summary>The bucket stand-in (stubs/s3/server.py) serving a folder of the test's.</summary>
    sealed class Bucket : IDisposable
    {
        public readonly string Folder = Helpers.TempFolder();
        readonly Process _server;

        public Bucket()
        {
            // Points the updater library at the test bucket name before any request is made.
            velneRex.Updater.Updater.Bucket = Helpers.BucketName;
            _server = Process.Start(new ProcessStartInfo("python3", $"'{Helpers.Top}/stubs/s3/server.py' '{Folder}'") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            Assert.True(Helpers.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", 443)) return true; }
                catch (SocketException) { return false; }
            }, 10));
        }

        /// <summary>
        /// Builds the download link for a path in the same form the test manifests list.
        /// </summary>
        public string Url(string path) => $"https://{Helpers.BucketName}.s3-eu-west-1.amazonaws.com/{path}";

        public void Put(string path, string text)
        {
            // Creates parent folders first, so nested keys such as updater/updates.json map
            // straight to files under Folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path)));
            File.WriteAllText(Path.Combine(Folder, path), text);
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// The launcher as Program.Main runs it: a MainForm in Application.Run. Every run takes the same thread, as
    /// Mono's Windows Forms pumps no second thread's message loop.
    /// </summary>
    sealed class Running : IDisposable
    {
        /// <summary>
        /// One queue and one STA thread are shared by all Running instances. Each queued run blocks
        /// until its form's loop ends, so forms run one after another.
        /// </summary>
        static readonly System.Collections.Concurrent.BlockingCollection<Action> Runs = new System.Collections.Concurrent.BlockingCollection<Action>();
        public MainForm Form;
        readonly ManualResetEventSlim _exited = new ManualResetEventSlim();

        static Running()
        {
            // A background thread, so the test process can end while it waits on an empty queue.
            var thread = new Thread(() =>
            {
                foreach (var run in Runs.GetConsumingEnumerable())
                    run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public Running(Action<MainForm> created = null)
        {
            // Runs on the shared thread, so the form belongs to that thread. The created hook sees
            // the form before Application.Run starts, and _exited is set when the loop returns.
            Runs.Add(() =>
            {
                Form = new MainForm();
                created?.Invoke(Form);
                Application.Run(Form);
                _exited.Set();
            });
        }

        /// <summary>
        /// Reads the form's private fields by name through Helpers.Field.
        /// </summary>
        public Controller Controller => Form.Field<Controller>("_controller");

        public Label Label => Form.Field<Label>("statusLabel");

        /// <summary>Waits until the first check is done: the splash is hidden once the programs run.</summary>
        public void WaitForCheck() => Assert.True(Helpers.WaitFor(() => Form != null && !Form.Visible && Label.Text == "Checking for updates..."));

        /// <summary>
        /// _exited stays set once the loop has ended; a 0-second wait just tests whether it has.
        /// </summary>
        public bool Exited(int seconds = 30) => _exited.Wait(seconds * 1000);

        public void Dispose()
        {
            // If the form is still running, asks the launcher to shut down over HTTP, then waits
            // up to 30 s for the loop to end.
            if (!Exited(0))
            {
                Helpers.Request("/shutdown");
                Assert.True(Exited());
            }
        }
    }
}
