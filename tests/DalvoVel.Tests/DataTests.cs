/*
 * Exercises the data paths around the installed addons without the window. Each test copies the
 * game folder, installs an addon from Feed.Latest, edits its saved-variables file and calls a Sync
 * or Tick. It then counts the lines the server appended to its per-kind .jsonl log or reads the
 * Lua files written into the addon folders. A second identical call that adds no line shows that
 * unchanged content is not uploaded again. Other tests cover a failed package checksum, the skip
 * file that blocks data files, and locating the game root.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DalvoVel.Tests
{
    public class DataTests : StubTest
    {
        /// <summary>
        /// Release data from the feed; the checksum test edits the object it gets.
        /// </summary>
        static Release Rel() { return Feed.Latest(); }
        static string Addon(string game, string client, string addon) { return Path.Combine(game, client, "Interface", "AddOns", addon); }
        /// <summary>
        /// Number of uploads of a kind the server has logged, 0 before the first; tests compare it
        /// before and after a call.
        /// </summary>
        static int Uploads(string kind) { var f = Path.Combine(Server.Data, kind + ".jsonl"); return File.Exists(f) ? File.ReadAllLines(f).Length : 0; }

        [Fact]
        public void ForeverUploadsDataAndWritesBoardAndGuides()
        {
            string game = Game(); var fm = Rel().Forever; bool changed, failed;
            // Installs the Forever addon so its folders exist before the saved variables are
            // edited and synced.
            ForeverAddon.Run(game, fm, null, out changed, out failed);

            string sv = Path.Combine(game, "_forever_", "WTF", "Account", "ACC1", "SavedVariables", "ObvoRia_Forever.lua");
            // Adds a nested kills table after the deaths entry, so the upload can be checked for
            // deep values.
            File.WriteAllText(sv, File.ReadAllText(sv).Replace("[\"deaths\"] = 3,", "[\"deaths\"] = 3, [\"kills\"] = { [\"Onyxia\"] = { 2 } },"));
            var cfg = new Config();
            int before = Uploads("forever_obs");
            ForeverData.Sync(game, fm, cfg, true);
            // Exactly one upload goes out for the changed saved variables.
            Assert.Equal(before + 1, Uploads("forever_obs"));
            string sent = File.ReadAllLines(Path.Combine(Server.Data, "forever_obs.jsonl")).Last();
            Assert.Contains("HUNTER", sent);
            Assert.Contains("\"Onyxia\":[2]", sent);   // saved variables go out whole, however deep
            Assert.DoesNotContain("Vesna", sent);
            ForeverData.UpState.Load();
            // UpState, reloaded from disk, records one successful send with at least one record.
            Assert.Equal(1, ForeverData.UpState.OkSent);
            Assert.True(ForeverData.UpState.OkRecs > 0);
            // Syncing again with no change must not upload.
            ForeverData.Sync(game, fm, cfg, true);
            Assert.Equal(before + 1, Uploads("forever_obs"));

            // Board and Guides write their Lua files into the ObvoRia_Forever addon folder.
            Board.SyncForever(game, fm, true);
            Guides.SyncForever(game, fm, true);
            string dir = Addon(game, "_forever_", "ObvoRia_Forever");
            Assert.Contains("GI_BOARD", File.ReadAllText(Path.Combine(dir, "Board.lua")));
            Assert.StartsWith("-- GIF_GUIDEDATA 12", File.ReadAllText(Path.Combine(dir, "GuideData.lua")));
            Assert.Contains("q15", File.ReadAllText(Path.Combine(dir, "GuideLikes.lua")));
        }

        [Fact]
        public void APackageThatFailsItsChecksumReachesNoForeverOrTitanClient()
        {
            string game = Game(); var rel = Rel(); bool changed, failed;
            foreach (var copy in new[] { "_forever2_", "_classic_titan2_" })   // a second client of each
            {
                Directory.CreateDirectory(Path.Combine(game, copy, "Interface", "AddOns"));
                // An Interface/AddOns folder plus a Wow.exe is enough for these folders to be
                // treated as clients once listed in Dirs.
                File.WriteAllText(Path.Combine(game, copy, "Wow.exe"), "");
            }
            rel.Forever.Dirs.Add("_forever2_"); rel.Titan.Dirs.Add("_classic_titan2_");
            // Sets both expected hashes to 64 zeros; the asserts require each Run to fail and
            // change nothing.
            rel.Forever.Sha256 = rel.Titan.Sha256 = new string('0', 64);
            ForeverAddon.Run(game, rel.Forever, null, out changed, out failed);
            Assert.True(failed && !changed);
            // An empty installed version means nothing was installed for any listed client.
            Assert.Equal("", ForeverAddon.InstalledVersion(game, rel.Forever));
            TitanAddon.Run(game, rel.Titan, null, out changed, out failed);
            Assert.True(failed && !changed);
            Assert.Equal("", TitanAddon.InstalledVersion(game, rel.Titan));
        }

        [Fact]
        public void TitanUploadsLedgerAndBuilds()
        {
            string game = Game(); var tm = Rel().Titan; bool changed, failed;
            TitanAddon.Run(game, tm, null, out changed, out failed);
            string sv = Path.Combine(game, "_classic_titan_", "WTF", "Account", "ACC1", "SavedVariables", "BiaoGe.lua");
            // Replaces the timestamp in the saved ledger with yesterday's date in yyMMdd form
            // followed by 203000, so the entry is recent relative to the test run.
            File.WriteAllText(sv, File.ReadAllText(sv).Replace("261201203000", DateTime.Now.AddDays(-1).ToString("yyMMdd") + "203000"));
            int gp = Uploads("titan_gprice"), obs = Uploads("titan_obs");
            var cfg = new Config();
            TitanGPrice.Sync(game, tm, cfg, true);
            Assert.Equal(gp + 1, Uploads("titan_gprice"));
            // The price upload is a JSON object whose code starts with GIP1., and GPriceData.lua
            // is rewritten with its GI_GPRICE header.
            Assert.StartsWith("{\"code\":\"GIP1.", File.ReadAllLines(Path.Combine(Server.Data, "titan_gprice.jsonl")).Last());
            Assert.StartsWith("-- GI_GPRICE 20261201", File.ReadAllText(Path.Combine(Addon(game, "_classic_titan_", "ObvoRia_Titan"), "GPriceData.lua")));
            TitanObs.Sync(game, tm, cfg, true);
            Assert.Equal(obs + 1, Uploads("titan_obs"));
            Assert.Contains("MAGE:Fire", File.ReadAllLines(Path.Combine(Server.Data, "titan_obs.jsonl")).Last());
        }

        [Fact]
        public void RetailBoardHudGoalsAndRolledMarks()
        {
            string game = Game();
            // Runs the retail update with the same arguments as the dev-copy test, so the skip
            // file is the only difference between the two tests.
            Updater.Run(game, false, null);
            Board.SyncRetail(game, true);
            HudGoals.Sync(game, true);
            Assert.Contains("GI_BOARD", File.ReadAllText(Path.Combine(Addon(game, "_retail_", "ObvoRia"), "Board.lua")));
            Assert.Contains("GI_HUD_GOALS", File.ReadAllText(Path.Combine(Addon(game, "_retail_", "ObvoRia_Rotation"), "HudGoals.lua")));

            var cfg = new Config();
            int before = Uploads("retail_rolled");
            // The rolled-marks tick uploads once with the EU region and 212400 in the body; a
            // second tick with nothing new sends nothing.
            RetailRolled.Tick(game, cfg, true);
            Assert.Equal(before + 1, Uploads("retail_rolled"));
            string sent = File.ReadAllLines(Path.Combine(Server.Data, "retail_rolled.jsonl")).Last();
            Assert.Contains("\"region\":\"EU\"", sent);
            Assert.Contains("212400", sent);
            RetailRolled.Tick(game, cfg, true);
            Assert.Equal(before + 1, Uploads("retail_rolled"));
        }

        [Fact]
        public void DevCopyGetsNoDataFiles()
        {
            string game = Game();
            Updater.Run(game, false, null);
            // A DalvoVel.skip file under the retail Interface folder must stop Board and HudGoals
            // from writing their files.
            File.WriteAllText(Path.Combine(game, "_retail_", "Interface", "DalvoVel.skip"), "");
            Board.SyncRetail(game, true);
            HudGoals.Sync(game, true);
            Assert.False(File.Exists(Path.Combine(Addon(game, "_retail_", "ObvoRia"), "Board.lua")));
            Assert.False(File.Exists(Path.Combine(Addon(game, "_retail_", "ObvoRia_Rotation"), "HudGoals.lua")));
        }

        [Fact]
        public void FindsTheGameFromAGivenPathAndNamesOtherClients()
        {
            string game = Game();
            // A path inside the game, here _retail_/Interface, resolves to the full path of the
            // game root.
            Assert.Equal(Path.GetFullPath(game), WowLocator.Find(new Config { WowRoot = Path.Combine(game, "_retail_", "Interface") }));
            Directory.Delete(Path.Combine(game, "_retail_"), true);
            // Without _retail_ the folder is no longer a game root, yet FlavorText still names the
            // other client folders, in this order.
            Assert.Null(WowLocator.Normalize(game));
            var diag = new FindDiag();
            WowLocator.NoteFlavorsUp(game, diag);
            Assert.Equal("_classic_titan_ / _forever_", diag.FlavorText());
        }
    }
}
