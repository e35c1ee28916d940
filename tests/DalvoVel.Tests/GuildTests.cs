/*
 * Tests the guild features against the test server. This covers installing the GuildInsight addon,
 * signing in through the QR login flow, and Guild.Tick and Guild.Up, which fetch the guild sync,
 * write GuildSync.lua, GuildRecruit.lua and GuildInbox.lua, upload roster snapshots and presence,
 * and raise notifications. Guild.Last and the loot fields are static and read under Guild.Lock, so
 * tests clear Last before waiting for a new sync. Window tests use GuildPage, which signs in,
 * opens the guild page and waits for the first sync before clicking roster-map or featured-slot
 * controls. Helper endpoints on the server confirm logins, mark orders paid and add events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace DalvoVel.Tests
{
    public class GuildTests : StubTest
    {
        static string Gins(string game) { return Path.Combine(game, "_retail_", "Interface", "AddOns", "GuildInsight"); }

        /// <summary>
        /// A copied game with GuildInsight installed from the latest feed.
        /// </summary>
        static string GameWithGuildInsight()
        {
            string game = Game(); bool changed, failed;
            GuildAddon.Run(game, Feed.Latest().Guild, null, out changed, out failed);
            return game;
        }

        /// <summary>Signs in the way the routes and guild pages do: qr-login, the phone confirms, the poll gives the session.</summary>
        internal static Config SignedIn()
        {
            var cfg = new Config(); Dictionary<string, object> j; string host, ck;
            Assert.Equal(200, RouteApi.Call("POST", "/api/wow/me/qr-login", new Dictionary<string, object>(), cfg, out j, out host, out ck));
            string code = (string)j["code"];
            RouteApi.Call("GET", "/api/wow/me/qr-login/" + code, null, cfg, out j, out host, out ck);
            Assert.Equal("pending", j["status"]);
            using (var wc = new WebClient()) wc.UploadString(Server.Url + "/stub/login/" + code, "");
            RouteApi.Call("GET", "/api/wow/me/qr-login/" + code, null, cfg, out j, out host, out ck);
            cfg.Sess = (string)j["sess"];
            return cfg;
        }

        /// <summary>
        /// Lines the server has logged for a kind, 0 before the first.
        /// </summary>
        static int Lines(string kind) { var f = Path.Combine(Server.Data, kind + ".jsonl"); return File.Exists(f) ? File.ReadAllLines(f).Length : 0; }

        /// <summary>The program's window, signed in, on the guild page once its first guild sync is in.</summary>
        static TrayContext GuildPage()
        {
            AppTests.Identity(); L.Init("en");
            // Clears the shared result so the pump below waits for this page's own sync.
            lock (Guild.Lock) Guild.Last = null;
            var app = AppTests.Open("wow");
            // Puts a fresh session into the running app's config before the guild page is opened.
            app.Cfg.Sess = SignedIn().Sess;
            Ui.Click(Ui.Form(app), "nav_guild");
            Ui.Pump(() => { lock (Guild.Lock) return Guild.Last != null; });
            return app;
        }

        /// <summary>
        /// Looks up an event by id in the last sync; First throws if the id is missing.
        /// </summary>
        static Dictionary<string, object> Event(string id)
        {
            lock (Guild.Lock)
                return Json.AsArray(((Dictionary<string, object>)Guild.Last["sync"])["events"]).Cast<Dictionary<string, object>>().First(e => (string)e["id"] == id);
        }

        [Fact]
        public void InstallsGuildInsightAndAnUpdateKeepsTheDataFiles()
        {
            string game = GameWithGuildInsight(), dir = Gins(game);
            Assert.Equal("2.0.3", GuildAddon.InstalledVersion(game));
            // Fills the three data files with marked content to see whether an update overwrites
            // them.
            foreach (var f in new[] { "GuildSync.lua", "GuildRecruit.lua", "GuildInbox.lua" }) File.WriteAllText(Path.Combine(dir, f), "-- kept " + f + new string('-', 400));
            string toc = Path.Combine(dir, "GuildInsight.toc");
            // Lowers the toc version to 2.0.2 so the next Run sees an older install and updates
            // it.
            File.WriteAllText(toc, File.ReadAllText(toc).Replace("2.0.3", "2.0.2"));
            bool changed, failed;
            GuildAddon.Run(game, Feed.Latest().Guild, null, out changed, out failed);
            Assert.True(changed && !failed);
            Assert.Equal("2.0.3", GuildAddon.InstalledVersion(game));
            foreach (var f in new[] { "GuildSync.lua", "GuildRecruit.lua", "GuildInbox.lua" }) Assert.StartsWith("-- kept " + f, File.ReadAllText(Path.Combine(dir, f)));
        }

        [Fact]
        public void APackageThatFailsItsChecksumReachesNoClient()
        {
            string game = Game(); var gm = Feed.Latest().Guild; bool changed, failed;
            // A checksum of 64 zeros; the asserts require the run to fail and leave no version in
            // either client.
            gm.Sha256 = new string('0', 64);
            GuildAddon.Run(game, gm, null, out changed, out failed);
            Assert.True(failed && !changed);
            foreach (var client in new[] { "_retail_", "_forever_" }) Assert.Equal("", GuildAddon.LocalVersion(Path.Combine(game, client)));
        }

        [Fact]
        public void SignedInTickPublishesPackageAndLootAndWritesTheFiles()
        {
            var cfg = SignedIn(); string game = GameWithGuildInsight(), dir = Gins(game);
            // A signed-in tick with no notify callback fills Last, ShownGame, LootGid and Loot and
            // writes all three files.
            Guild.Tick(game, Feed.Latest().Guild, cfg, true, null);
            lock (Guild.Lock)
            {
                Assert.Equal("Night Watch", ((Dictionary<string, object>)((Dictionary<string, object>)Guild.Last["sync"])["guild"])["name"]);
                Assert.Equal("retail", Guild.ShownGame);
                Assert.Equal(42L, Guild.LootGid);
                Assert.Equal(2, Json.AsArray(Guild.Loot["members"]).Length);
            }
            string sync = File.ReadAllText(Path.Combine(dir, "GuildSync.lua"));
            Assert.Contains("Heroic raid night", sync);
            // GuildSync.lua must carry the event text but not the 13800000000 digits.
            Assert.DoesNotContain("13800000000", sync);
            Assert.Contains("Night Watch", File.ReadAllText(Path.Combine(dir, "GuildRecruit.lua")));
            Assert.Contains("Elin", File.ReadAllText(Path.Combine(dir, "GuildInbox.lua")));
        }

        [Fact]
        public void SignedOutTickWritesOnlyTheRecruitList()
        {
            string game = GameWithGuildInsight(), dir = Gins(game);
            // A signed-out tick must leave Last null and write only the recruit list, with no
            // guild name in GuildSync.lua.
            lock (Guild.Lock) Guild.Last = null;
            Guild.Tick(game, Feed.Latest().Guild, new Config(), true, null);
            Assert.True(File.Exists(Path.Combine(dir, "GuildRecruit.lua")));
            Assert.False(File.Exists(Path.Combine(dir, "GuildInbox.lua")));
            Assert.DoesNotContain("Night Watch", File.ReadAllText(Path.Combine(dir, "GuildSync.lua")));
            lock (Guild.Lock) Assert.Null(Guild.Last);
        }

        [Fact]
        public void RespondSignsMeUpForTheEvent()
        {
            var cfg = SignedIn(); string game = GameWithGuildInsight(); var gm = Feed.Latest().Guild;
            Guild.Tick(game, gm, cfg, true, null);
            // Reads the yes count before answering; the answer goes to guild 42, the LootGid seen
            // after a tick.
            long yes = (long)Convert.ToInt64(Event("e1")["yes"]);
            Assert.Equal(200, Guild.Respond(cfg, "event", "e1", 42, "yes", "healer"));
            // After ForceNext and another tick, the event must show my answer and one more yes.
            Guild.ForceNext();
            Guild.Tick(game, gm, cfg, false, null);
            Assert.Equal("yes", Event("e1")["my"]);
            Assert.Equal(yes + 1, Convert.ToInt64(Event("e1")["yes"]));
        }

        [Fact]
        public void UploadsTheRosterSnapshotsWholeAndOncePerContent()
        {
            var cfg = SignedIn(); string game = Game();
            string log = Path.Combine(Server.Data, "guild_up.jsonl");
            int before = Lines("guild_up");
            // The first upload adds a line containing Borin; an upload of unchanged content adds
            // none and keeps LastUpAt; changing Officer to Guild Master in the saved file makes
            // the next one go out.
            Guild.Up(game, cfg);
            Assert.Equal(before + 1, Lines("guild_up"));
            Assert.Contains("\"n\":\"Borin\"", File.ReadAllLines(log).Last());
            Assert.True(Guild.LastUpOk);
            DateTime at = Guild.LastUpAt;
            Guild.Up(game, cfg);
            Assert.Equal(before + 1, Lines("guild_up"));
            Assert.Equal(at, Guild.LastUpAt);
            string sv = Guild.SvFiles(game).Single();
            File.WriteAllText(sv, File.ReadAllText(sv).Replace("\"Officer\"", "\"Guild Master\""));
            Guild.Up(game, cfg);
            Assert.Contains("Guild Master", File.ReadAllLines(log).Last());
        }

        [Fact]
        public void AnUploadRefusedWith401ClearsTheSessionAndGoesOutAfterSigningInAgain()
        {
            string game = Game(); var cfg = new Config { Sess = "expired" };
            int before = Lines("guild_up");
            // A 401 for the expired session clears Sess in memory and in the saved config and
            // marks the upload failed; with a fresh session the same call uploads.
            Guild.Up(game, cfg);
            Assert.Equal("", cfg.Sess);
            Assert.Equal("", Config.Load().Sess);
            Assert.False(Guild.LastUpOk);
            cfg.Sess = SignedIn().Sess;
            Guild.Up(game, cfg);
            Assert.Equal(before + 1, Lines("guild_up"));
        }

        [Fact]
        public void AnExpiredSessionOnTheGuildPageOffersSignInAndItsCodeShowsWithoutASavedSpec()
        {
            AppTests.Identity(); L.Init("zh-CN");
            lock (Guild.Lock) Guild.Last = null;
            Ui.Run(() =>
            {
                var app = AppTests.Open("wow"); var f = Ui.Form(app);
                app.Cfg.Sess = "expired";
                Ui.Click(f, "nav_guild");
                // Waits until opening the guild page with the expired session has cleared it.
                Ui.Pump(() => app.Cfg.Sess == "");
                Ui.Click(f, "g_login");
                // After g_login, the pump needs both _rtDgIdx loaded and a login code shown; the
                // overlay must then be login.
                Ui.Pump(() => Ui.Get<Dictionary<string, object>>(f, "_rtDgIdx") != null && Ui.Get<string>(f, "_rtLoginCode") != "");
                Assert.Equal("login", Ui.Get<string>(f, "_rtOverlay"));
                Ui.End(app);
            });
        }

        [Fact]
        public void PresenceSendsTheZoneSwitchWhileTheGameRuns()
        {
            var cfg = SignedIn(); cfg.GuildOutside = true; cfg.GuildZone = true;
            string game = GameWithGuildInsight(), wow = Path.Combine(Temp("wow"), "Wow");
            // Copies /bin/sleep under the name Wow and runs it for 60 seconds so
            // Updater.GameRunning sees the game; SpinUntil waits up to 10 seconds, and the process
            // is killed in finally.
            File.Copy("/bin/sleep", wow);
            int before = Lines("guild_presence");
            using (var p = System.Diagnostics.Process.Start(wow, "60"))
            {
                try { System.Threading.SpinWait.SpinUntil(Updater.GameRunning, 10000); Guild.Tick(game, Feed.Latest().Guild, cfg, true, null); }
                finally { p.Kill(); }
            }
            // With GuildOutside and GuildZone on, one presence line goes out and it carries zone
            // true.
            Assert.Equal(before + 1, Lines("guild_presence"));
            Assert.Contains("\"zone\":true", File.ReadAllLines(Path.Combine(Server.Data, "guild_presence.jsonl")).Last());
        }

        [Fact]
        public void RosterMapPairsThePackageWithTheSavedSnapshots()
        {
            Ui.Run(() =>
            {
                var app = GuildPage(); var f = Ui.Form(app);
                Ui.Click(f, "g_rmap");
                Assert.Equal("rostermap", Ui.Get<string>(f, "_page"));
                var rows = Ui.Get<List<RosterMap.Row>>(f, "_rmRows");
                // Rows pair characters with package mappings: Aria has a wx value, Borin an empty
                // pid.
                Assert.Equal("aria_wx", rows.Single(r => r.Char == "Aria").Wx);
                Assert.Equal("", rows.Single(r => r.Char == "Borin").Pid);
                Assert.Contains(rows, r => r.Char == "Dorn");   // mapped, but not in the saved roster
                Ui.End(app);
            });
        }

        [Fact]
        public void FeaturedSlotOrderStaysUnpaidUntilTheTestMarksIt()
        {
            Ui.Run(() =>
            {
                var app = GuildPage(); var f = Ui.Form(app);
                // Waits until GuildFeature.Mine has entries before opening the dialog and paying.
                Ui.Pump(() => GuildFeature.Mine().Count > 0);
                Ui.Click(f, "gf_open");
                Ui.Click(f, "gf_pay");
                Ui.Pump(() => Ui.Get<string>(f, "_gfOrder") != null && Ui.Get<System.Drawing.Image>(f, "_gfQr") != null);
                string order = Ui.Get<string>(f, "_gfOrder");
                // After about 2.5 seconds of pumping without payment, the step must still be 2.
                var until = DateTime.Now.AddSeconds(2.5);
                Ui.Pump(() => DateTime.Now > until);
                Assert.Equal(2, Ui.Get<int>(f, "_gfStep"));
                // Marking the order paid on the server must move the dialog to step 3 with queue
                // position 1.
                Server.MarkPaid(order);
                Ui.Pump(() => Ui.Get<int>(f, "_gfStep") == 3);
                Assert.StartsWith("Queue #1", Ui.Get<string>(f, "_gfDone"));
                Ui.End(app);
            });
        }

        [Fact]
        public void NotifiesOnceForANewEventAndNeverInQuietHours()
        {
            var cfg = SignedIn(); string game = GameWithGuildInsight(); var gm = Feed.Latest().Guild;
            var got = new List<string>();
            Action<string, string> notify = (t, b) => got.Add(b);
            Guild.Tick(game, gm, cfg, true, notify);
            // Quiet hours run from this hour to the next, so hour 23 gives "23-0"; an event added
            // during them must not notify.
            int h = DateTime.Now.Hour;
            cfg.GuildDnd = h + "-" + (h + 1) % 24;
            Server.AddGuildEvent("q1", "Quiet hour event");
            Guild.Tick(game, gm, cfg, true, notify);
            // Neither the first tick nor the quiet-hour tick may notify.
            Assert.Empty(got);
            // With 0-0 a new event notifies once, and the second tick must not repeat it.
            cfg.GuildDnd = "0-0";
            Server.AddGuildEvent("n1", "New raid");
            Guild.Tick(game, gm, cfg, true, notify);
            Guild.Tick(game, gm, cfg, true, notify);
            Assert.Equal(new[] { "New raid" }, got);
        }
    }
}
