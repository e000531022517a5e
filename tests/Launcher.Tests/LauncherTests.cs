using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>The launcher's jobs, through MainForm and Controller as Program.Main joins them.</summary>
    public class LauncherTests
    {
        [Fact]
        public void StartsTheSiteThenShutsDown()
        {
            using (var site = new Site())
            using (var running = new Running())
            {
                var labels = new List<string>();
                Assert.True(Helpers.WaitFor(() => running.Form != null && running.Form.IsHandleCreated));
                running.Label.TextChanged += (sender, e) => labels.Add(running.Label.Text);
                running.WaitForCheck();

                Assert.Contains("Updating...", labels);
                Assert.True(File.Exists(site.Data("main.exe")));
                Assert.Equal("task ran", File.ReadAllText(Path.Combine(site.Folder, "task.log")).Substring(0, 8));
                Assert.NotEqual(0, Helpers.Pid(site.Data("main.exe")));
                Assert.NotEqual(0, Helpers.Pid(site.Data("keepalive.exe")));

                Helpers.Request("/shutdown");
                Assert.True(running.Exited());
                Assert.Equal(0, Helpers.Pid(site.Data("main.exe")));
                Assert.Equal(0, Helpers.Pid(site.Data("keepalive.exe")));
            }
        }
    }
}
