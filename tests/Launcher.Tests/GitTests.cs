/*
 * Exercises Git.Client against real repositories that Site builds on disk. A client is initialized
 * with settings, pointed at a remote, then fetched and updated into the site's data folder. The
 * tests check which settings are refused and which message IsUpdated gives for each mismatch
 * between the checkout and the settings or remote. They also check that switching branch leaves no
 * untracked files behind.
 */
using System.IO;
using Launcher.Git;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>Content update: Git.Client on a local repository.</summary>
    public class GitTests
    {
        /// <summary>
        /// Builds a client on the site's data folder and brings it to a checkout of branch. The
        /// asserts require Fetch to report no error and Update to return null, so callers start
        /// from a known state.
        /// </summary>
        static Client Checkout(Site site, string branch)
        {
            var client = new Client(site.Folder + "/data/");
            client.Initialize(new GitSettings { Repository = site.Repository, Branch = branch, Username = "u", Password = "p" });
            client.UpdateRemote(site.Repository);
            Assert.Equal("", client.Fetch());
            Assert.Null(client.Update());
            return client;
        }

        [Fact]
        public void RefusesAnEmptyBranchOrCredentials()
        {
            var folder = Helpers.TempFolder() + "/data/";
            // An empty branch makes Initialize return a non-null second item, and the next assert
            // shows the data folder was never created.
            Assert.NotNull(new Client(folder).Initialize(new GitSettings { Repository = "/nonexistent", Branch = "" }).Item2);
            Assert.False(Directory.Exists(folder));

            var client = new Client(folder);
            // A username with no password still initializes. The failure surfaces only when Fetch
            // reports a basic authentication error.
            Assert.True(client.Initialize(new GitSettings { Repository = "/nonexistent", Branch = "master", Username = "u" }).Item1);
            client.UpdateRemote("/nonexistent");
            Assert.StartsWith("Basic authentication error", client.Fetch());
        }

        [Fact]
        public void IsUpdatedReportsEachMismatch()
        {
            using (var site = new Site())
            {
                var client = Checkout(site, "master");
                Assert.Null(client.IsUpdated());

                // Each step from here adds one more mismatch, and the assert after it checks the
                // message IsUpdated gives at that point.
                File.AppendAllText(site.Data("main.exe"), "#");
                Assert.StartsWith("Working index", client.IsUpdated());
                File.WriteAllText(Path.Combine(site.Content, "new.txt"), "");
                site.Push();
                client.Fetch();
                Assert.StartsWith("Current commit", client.IsUpdated());
                client.UpdateRemote("/elsewhere");
                Assert.StartsWith("Current repository url", client.IsUpdated());
                client.settings.Branch = "other";
                Assert.StartsWith("Current branch master", client.IsUpdated());
                client.Close();
            }
        }

        [Fact]
        public void SwitchesBranchAndCleansUntrackedFiles()
        {
            using (var site = new Site())
            {
                Checkout(site, "master").Close();
                File.WriteAllText(Path.Combine(site.Content, "other.txt"), "");
                site.Push("other");
                // Written after the first checkout; the test expects it to be gone once the client
                // checks out the other branch.
                File.WriteAllText(site.Data("untracked.txt"), "");

                var client = Checkout(site, "other");
                Assert.True(File.Exists(site.Data("other.txt")));
                Assert.False(File.Exists(site.Data("untracked.txt")));
                Assert.Null(client.IsUpdated());
                client.Close();
            }
        }
    }
}
