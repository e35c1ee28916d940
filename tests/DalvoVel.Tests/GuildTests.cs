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

        static string GameWithGuildInsight()
        {
            string game = Game(); bool changed, failed;
            GuildAddon.Run(game, Feed.Latest().Guild, null, out changed, out failed);
            return game;
        }

        /// <summary>Signs in the way the routes and guild pages do: qr-login, the phone confirms, the poll gives the session.</summary>
        static Config SignedIn()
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

        static Dictionary<string, object> Event(string id)
        {
            lock (Guild.Lock)
                return Json.AsArrayImpl(((Dictionary<string, object>)Guild.Last["sync"])["events"]).Cast<Dictionary<string, object>>().First(e => (string)e["id"] == id);
        }

        [Fact]
        public void InstallsGuildInsightAndAnUpdateKeepsTheDataFiles()
        {
            string game = GameWithGuildInsight(), dir = Gins(game);
            Assert.Equal("2.0.3", GuildAddon.InstalledVersion(game));
            foreach (var f in new[] { "GuildSync.lua", "GuildRecruit.lua", "GuildInbox.lua" }) File.WriteAllText(Path.Combine(dir, f), "-- kept " + f + new string('-', 400));
            string toc = Path.Combine(dir, "GuildInsight.toc");
            File.WriteAllText(toc, File.ReadAllText(toc).Replace("2.0.3", "2.0.2"));
            bool changed, failed;
            GuildAddon.Run(game, Feed.Latest().Guild, null, out changed, out failed);
            Assert.True(changed && !failed);
            Assert.Equal("2.0.3", GuildAddon.InstalledVersion(game));
            foreach (var f in new[] { "GuildSync.lua", "GuildRecruit.lua", "GuildInbox.lua" }) Assert.StartsWith("-- kept " + f, File.ReadAllText(Path.Combine(dir, f)));
        }

        [Fact]
        public void SignedInTickPublishesPackageAndLootAndWritesTheFiles()
        {
            var cfg = SignedIn(); string game = GameWithGuildInsight(), dir = Gins(game);
            Dictionary<string, object> j; string host, ck;
            Assert.Equal(200, RouteApi.Call("GET", "/api/wow/guild/sync?game=retail", null, cfg, out j, out host, out ck));
            Guild.Tick(game, Feed.Latest().Guild, cfg, true, null);
            lock (Guild.Lock)
            {
                Assert.Equal("Night Watch", ((Dictionary<string, object>)((Dictionary<string, object>)Guild.Last["sync"])["guild"])["name"]);
                Assert.Equal("retail", Guild.ShownGame);
                Assert.Equal(42L, Guild.LootGid);
                Assert.Equal(2, Json.AsArrayImpl(Guild.Loot["members"]).Length);
            }
            string sync = File.ReadAllText(Path.Combine(dir, "GuildSync.lua"));
            Assert.Contains("Heroic raid night", sync);
            Assert.DoesNotContain("13800000000", sync);
            Assert.Contains("Night Watch", File.ReadAllText(Path.Combine(dir, "GuildRecruit.lua")));
            Assert.Contains("Elin", File.ReadAllText(Path.Combine(dir, "GuildInbox.lua")));
        }

        [Fact]
        public void SignedOutTickWritesOnlyTheRecruitList()
        {
            string game = GameWithGuildInsight(), dir = Gins(game);
            lock (Guild.Lock) Guild.Last = null;
            Guild.Tick(game, Feed.Latest().Guild, new Config(), true, null);
            Assert.True(File.Exists(Path.Combine(dir, "GuildRecruit.lua")));
            Assert.False(File.Exists(Path.Combine(dir, "GuildInbox.lua")));
            Assert.DoesNotContain("Night Watch", File.ReadAllText(Path.Combine(dir, "GuildSync.lua")));
            lock (Guild.Lock) Assert.Null(Guild.Last);
        }

        [Fact]
        public void RespondSignsMeUpAndAnUnknownSessionGets401()
        {
            var cfg = SignedIn(); string game = GameWithGuildInsight(); var gm = Feed.Latest().Guild;
            Guild.Tick(game, gm, cfg, true, null);
            long yes = (long)Convert.ToInt64(Event("e1")["yes"]);
            Assert.Equal(200, Guild.Respond(cfg, "event", "e1", 42, "yes", "healer"));
            Guild.ForceNext();
            Guild.Tick(game, gm, cfg, false, null);
            Assert.Equal("yes", Event("e1")["my"]);
            Assert.Equal(yes + 1, Convert.ToInt64(Event("e1")["yes"]));
            Assert.Equal(401, Guild.Respond(new Config { Sess = "nobody" }, "event", "e1", 42, "yes", "healer"));
        }

        [Fact]
        public void UploadsTheRosterSnapshotsOnce()
        {
            var cfg = SignedIn(); string game = Game();
            string log = Path.Combine(Server.Data, "guild_up.jsonl");
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            Guild.Up(game, cfg);
            Assert.Equal(before + 1, File.ReadAllLines(log).Length);
            Assert.Contains("rosterSnaps", File.ReadAllLines(log).Last());
            Assert.True(Guild.LastUpOk);
            DateTime at = Guild.LastUpAt;
            Guild.Up(game, cfg);
            Assert.Equal(before + 1, File.ReadAllLines(log).Length);
            Assert.Equal(at, Guild.LastUpAt);
        }

        [Fact]
        public void RosterMapPairsThePackageWithTheSavedSnapshots()
        {
            var cfg = SignedIn(); string game = GameWithGuildInsight();
            Guild.Tick(game, Feed.Latest().Guild, cfg, true, null);
            Dictionary<string, object> pkg; lock (Guild.Lock) pkg = Guild.Last;
            var map = RosterMap.FromPackage(pkg);
            var files = Guild.SvFiles(game).Select(f => new KeyValuePair<string, string>(f, Guild.GameOfClient(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(f))))))));
            var snap = RosterMap.Pick(RosterMap.ReadSnaps(files), "Night Watch", Guild.ShownGame);
            var rows = RosterMap.Match(snap, map, Guild.ShownGame);
            Assert.Equal(3, snap.Members.Count);
            Assert.Equal("aria_wx", rows.Single(r => r.Char == "Aria").Wx);
            Assert.Equal("", rows.Single(r => r.Char == "Borin").Pid);
            Assert.Contains(rows, r => r.Char == "Dorn");   // mapped, but not in the saved roster
        }

        [Fact]
        public void FeaturedSlotOrderStaysUnpaidUntilTheTestMarksIt()
        {
            var cfg = SignedIn(); Dictionary<string, object> j; string host, ck;
            Assert.Equal(200, RouteApi.Call("POST", "/api/wow/guild/feature/order", new Dictionary<string, object> { { "gid", 42 }, { "sku", "d7" }, { "channel", "wechat" }, { "mode", "qr" }, { "src", "updater" } }, cfg, out j, out host, out ck));
            string order = (string)j["order"];
            Assert.NotNull(Pay.Qr(host, (string)j["code_url"]));
            Assert.NotEqual("paid", Pay.Status(host, order));
            Server.MarkPaid(order);
            Assert.Equal("paid", Pay.Status(host, order));
            RouteApi.Call("GET", "/api/wow/guild/feature/order/" + order, null, cfg, out j, out host, out ck);
            Assert.False(string.IsNullOrEmpty(j["start"] as string));
        }

        [Fact]
        public void NotifiesOnceForANewEventAndNeverInQuietHours()
        {
            var cfg = SignedIn(); string game = GameWithGuildInsight(); var gm = Feed.Latest().Guild;
            var got = new List<string>();
            Action<string, string> notify = (t, b) => got.Add(b);
            Guild.Tick(game, gm, cfg, true, notify);
            int h = DateTime.Now.Hour;
            cfg.GuildDnd = h + "-" + (h + 1) % 24;
            Server.AddGuildEvent("q1", "Quiet hour event");
            Guild.Tick(game, gm, cfg, true, notify);
            Assert.Empty(got);
            cfg.GuildDnd = "0-0";
            Server.AddGuildEvent("n1", "New raid");
            Guild.Tick(game, gm, cfg, true, notify);
            Guild.Tick(game, gm, cfg, true, notify);
            Assert.Equal(new[] { "New raid" }, got);
        }
    }
}
