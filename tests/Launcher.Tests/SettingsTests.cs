/*
 * Checks how Settings reads and writes config files: plain JSON is readable, and a rewritten file
 * still reads back; network values override local ones; ForceBranch takes precedence over Branch.
 */
using System;
using System.IO;
using Xunit;

namespace Launcher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ReadsPlainAndEncryptedAndWritesEncrypted()
        {
            var file = Path.Combine(Helpers.TempFolder(), "a.config");
            File.WriteAllText(file, "{\"Branch\":\"b\",\"Interval\":5}");
            var settings = Settings.Read(file);
            Assert.Equal(5, settings.Interval);
            Assert.True(Settings.Write(file, settings));
            // After Write, the file no longer starts with '{', so it is not stored as plain JSON,
            // yet the next line still reads it back.
            Assert.NotEqual('{', File.ReadAllText(file)[0]);
            Assert.Equal("b", Settings.Read(file).Branch);

            File.WriteAllText(file, "");
            // xUnit's Assert.Throws requires the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => Settings.Read(file));
        }

        [Fact]
        public void NetworkValuesWinOverLocalOnes()
        {
            var folder = Helpers.TempFolder();
            var local = Path.Combine(folder, "local.config");
            var network = Path.Combine(folder, "network.config");
            File.WriteAllText(local, "{\"Branch\":\"a\",\"Interval\":5}");
            // Rewrites the local file in the format Write produces, so the merge reads a saved
            // file rather than plain JSON.
            Settings.Write(local, Settings.Read(local));
            File.WriteAllText(network, "{\"Branch\":\"b\"}");

            var settings = Settings.ReadFromNetwork(new Uri(network).AbsoluteUri, local);
            Assert.Equal("b", settings.Branch);
            Assert.Equal(5, settings.Interval);
            // With no local file, an Interval missing from the network file comes out as 240.
            Assert.Equal(240, Settings.ReadFromNetwork(new Uri(network).AbsoluteUri).Interval);
        }

        [Fact]
        public void ForceBranchWinsOverBranch()
        {
            var file = Path.Combine(Helpers.TempFolder(), "a.config");
            File.WriteAllText(file, "{\"Branch\":\"a\",\"ForceBranch\":\"f\"}");
            var settings = Settings.Read(file);
            Assert.Equal("f", settings.Branch);
            // Emptying ForceBranch makes Branch fall back to the stored "a".
            settings.ForceBranch = "";
            Assert.Equal("a", settings.Branch);
        }
    }
}
