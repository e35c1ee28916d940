/*
 * Runs Updater.Run against a fresh game folder from Game() and the stub server and site. It covers
 * a delta update, switching editions, detecting a release feed change, skipping a dev checkout,
 * opting out of the main addon, and refusing a package whose toc version disagrees with the feed.
 * Results are checked through the returned Outcome, the installed files and the stub's request
 * log.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DalvoVel.Tests
{
    public class UpdaterTests : StubTest
    {
        /// <summary>
        /// Path to the installed addon's toc, which the tests rewrite to fake an older install.
        /// </summary>
        static string Toc(string game) { return Path.Combine(Updater.AddOnsDir(game), "ObvoRia", "ObvoRia.toc"); }

        [Fact]
        public void DeltaUpdateFetchesOnlyChangedFilesThenUpToDate()
        {
            string game = Game();
            Updater.Run(game, false, null);
            // After a first full install, lowering the toc version and replacing core.lua makes
            // the copy look one release behind with one changed file.
            File.WriteAllText(Toc(game), File.ReadAllText(Toc(game)).Replace("0.2.61", "0.2.60"));
            File.WriteAllText(Path.Combine(Updater.AddOnsDir(game), "ObvoRia", "core.lua"), "-- old core\n");
            // Counting first means only this run's requests are examined.
            int before = Server.Requests.Count;
            var r = Updater.Run(game, false, null);
            Assert.Equal(Outcome.Updated, r.Kind);
            Assert.Equal("delta", r.DlMode);
            var reqs = Server.Requests.Skip(before).ToList();
            // A delta update posts to the package's files endpoint and never fetches the whole
            // zip.
            Assert.Contains(reqs, q => q.StartsWith("POST /wow/dl/ObvoRia-0.2.61.zip/files"));
            Assert.DoesNotContain(reqs, q => q.StartsWith("GET /wow/dl/ObvoRia-0.2.61.zip?"));
            Assert.Contains("ObvoRia.version", File.ReadAllText(Path.Combine(Updater.AddOnsDir(game), "ObvoRia", "core.lua")));
            // Once updated, a further run has nothing to do.
            Assert.Equal(Outcome.UpToDate, Updater.Run(game, false, null).Kind);
        }

        [Fact]
        public void SwitchesToLiteAndBack()
        {
            string game = Game();
            Updater.Run(game, false, null);
            // Switching edition counts as an update even at the same version.
            Assert.Equal(Outcome.Updated, Updater.Run(game, false, null, edition: "lite").Kind);
            Assert.Equal("lite", Updater.LocalEdition(game));
            Assert.Equal(Outcome.Updated, Updater.Run(game, false, null, edition: "full").Kind);
            Assert.Equal("full", Updater.LocalEdition(game));
        }

        [Fact]
        public void ReleaseSignalFollowsReleasesJson()
        {
            // Two calls in a row without a change both report false, so Changed compares against
            // the state seen on the previous call.
            Assert.False(Feed.Changed());
            Assert.False(Feed.Changed());
            string rel = Path.Combine(Site, "static", "data", "releases.json");
            string text = File.ReadAllText(rel);
            // Appending a single space changes the file's text without changing its data, which is
            // enough for Changed to fire.
            File.WriteAllText(rel, text + " ");
            try { Assert.True(Feed.Changed()); }
            finally { File.WriteAllText(rel, text); Feed.Changed(); }
        }

        [Fact]
        public void DevFolderAndSwitchedOffGearAreLeftAlone()
        {
            string game = Game();
            // A .git folder inside the addon marks it as a development copy that Run leaves alone.
            Directory.CreateDirectory(Path.Combine(Updater.AddOnsDir(game), "ObvoRia", ".git"));
            Assert.Equal(Outcome.SkippedDev, Updater.Run(game, false, null).Kind);
            string off = Game();
            // With the main addon switched off nothing is installed for it, so the local version
            // is empty.
            Assert.Equal(Outcome.NotChosen, Updater.Run(off, false, null, installTomTom: true, installGear: false).Kind);
            Assert.Equal("", Updater.LocalVersion(off));
            Assert.True(File.Exists(Path.Combine(Updater.AddOnsDir(off), "TomTom", "TomTom.toc")));   // the extras are still looked after
        }

        [Fact]
        public void PackageWithOtherTocVersionIsRefusedAndInstalledCopyStays()
        {
            string game = Game();
            Updater.Run(game, false, null);
            string rel = Path.Combine(Site, "static", "data", "releases.json");
            string text = File.ReadAllText(rel);
            // The feed now claims 0.2.62 but still points at the 0.2.61 zip, so the downloaded toc
            // disagrees with the feed; the run fails and the installed 0.2.61 must stay.
            File.WriteAllText(rel, text.Replace("\"version\": \"0.2.61\",\n   \"download\": \"/wow/dl/ObvoRia-0.2.61.zip\"", "\"version\": \"0.2.62\",\n   \"download\": \"/wow/dl/ObvoRia-0.2.61.zip\""));
            try
            {
                var r = Updater.Run(game, false, null);
                Assert.Equal(Outcome.Failed, r.Kind);
                Assert.Equal("0.2.61", Updater.LocalVersion(game));
            }
            finally { File.WriteAllText(rel, text); }
        }
    }
}
