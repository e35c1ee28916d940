/*
 * Builds the recruiting workbench snapshot for the GuildInsight add-on and writes it as a Lua file
 * into each add-on folder that wants it. Sync fetches the workbench JSON for one game. Build
 * projects it into a small dictionary of clamped numbers and cleaned strings. Render wraps that
 * dictionary in a Lua assignment plus a timestamp line, and GuildLuaUtil.WriteIfChanged writes it
 * unless only that timestamp differs. The fetch, projection and rendering run once per call, and
 * the same text goes to every target folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalvoVel {
    // 招募工作台静态快照：GuildInsight/GuildInbox.lua，登录 / 重载读
    public static class GuildInbox {
        public const string FileName = "GuildInbox.lua";
        /// <summary>
        /// These caps apply to pending applications, where the loop stops after 30, and to
        /// installed tokens, where extra ones are skipped.
        /// </summary>
        public const int MaxInbox = 30;
        public const int MaxInstalled = 1000;

        public static void Sync(Config cfg, string game, List<string> dirs) {
            // Any other game value returns before any folder check or request.
            if (game != "retail" && game != "forever") return;
            // A folder counts only if GuildInbox.lua already exists there or its GuildInsight.toc
            // lists the file.
            var targets = dirs.Where(a => GuildLuaUtil.Wanted(System.IO.Path.Combine(a, FileName),
                System.IO.Path.Combine(a, "GuildInsight.toc"))).ToList();
            if (targets.Count == 0) return;
            Dictionary<string, object> resp; string body, err;
            int st = RouteApi.Call("GET", "/api/wow/forever/guild/workbench?game=" + game, null, cfg, out resp, out body, out err);
            if (st != 200 || resp == null) { Log.Write("公会招募收件箱拉取失败 HTTP " + st); return; }
            object ok; // 服务端显式告失败：不覆盖上一份好表
            // Only an explicit boolean false stops here; a missing or non-boolean ok field goes on
            // to render and write.
            if (resp.TryGetValue("ok", out ok) && ok is bool && !(bool)ok) { Log.Write("公会招募收件箱：服务端 ok=false，不写"); return; }
            var text = Render(Build(resp, game), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            int wrote = 0;
            foreach (var dir in targets) {
                // Each folder is tried on its own: an exception is logged and the loop moves on.
                // An unchanged file returns false and does not count toward wrote.
                try { if (GuildLuaUtil.WriteIfChanged(System.IO.Path.Combine(dir, FileName), text, "GuildInsightInbox.at")) wrote++; }
                catch (Exception e) { Log.Write("公会招募收件箱写入失败: " + e.Message); }
            }
            if (wrote > 0) Log.Write("公会招募收件箱（" + game + "）：写入 " + wrote + "/" + targets.Count);
        }

        // 整文件：变量 = 投影表；mtime 随投影变化——工具读到即最新
        // 比较内容时忽略 .at 行，未变时不覆写
        public static string Render(Dictionary<string, object> rec, long now) {
            // The two header lines hold no changing values, so only the table line decides whether
            // the file differs.
            return "-- GuildInsightInbox\n" +
                "-- ObvoRia 更新器写入（招募工作台 /api/wow/forever/guild/workbench），别手改；下次登录 / 重载生效\n" +
                "GuildInsightInbox = " + LuaOut.Write(rec) + "\n" +
                "GuildInsightInbox.at = " + now + "\n";
        }

        // UTC 秒；invalid → 0
        public static long Unix(string utc) {
            DateTime dt;
            // Null becomes an empty string, which fails to parse and gives 0. Callers pass Q
            // output capped at 25 characters, so a longer value arrives with an ellipsis and also
            // gives 0.
            if (!DateTime.TryParseExact(utc ?? "", new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm",
                "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return 0;
            // The parsed time carries no zone, so pairing it with a zero offset reads it as UTC
            // whatever the machine's zone is.
            return new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Builds the table Render writes, using short keys such as imp, apply and cls. Most
        /// numbers go through Num and clamping, so a missing or bad field becomes 0 rather than an
        /// error.
        /// </summary>
        public static Dictionary<string, object> Build(Dictionary<string, object> j, string game) {
            var rec = new Dictionary<string, object>();
            rec["v"] = 1;
            rec["game"] = game;
            var guild = GuildLuaUtil.D(GuildLuaUtil.Get(j, "guild"));
            // Without a guild object the record holds only v, game and gid 0, with no stats or
            // inbox keys.
            if (guild == null) { rec["gid"] = 0; return rec; }
            rec["gid"] = (long)GuildLuaUtil.Num(GuildLuaUtil.Get(guild, "id"));
            var week = GuildLuaUtil.D(GuildLuaUtil.Get(j, "week"));
            var thisW = GuildLuaUtil.D(GuildLuaUtil.Get(week, "this"));
            var lastW = GuildLuaUtil.D(GuildLuaUtil.Get(week, "last"));
            var rank = GuildLuaUtil.D(GuildLuaUtil.Get(j, "rank"));
            var share = GuildLuaUtil.D(GuildLuaUtil.Get(j, "share"));
            var comp = GuildLuaUtil.D(GuildLuaUtil.Get(j, "completeness"));
            var stats = new Dictionary<string, object>();
            // Missing, boolean or unparseable fields read as 0 through Num, and negatives clamp to
            // 0: -3 gives 0, and 12.9 gives 12 after the cast.
            Func<Dictionary<string, object>, string, long> N = (d, k) => Math.Max(0, (long)GuildLuaUtil.Num(GuildLuaUtil.Get(d, k)));
            // Each stats group is added only when its source object exists, so an absent key means
            // no data rather than zero.
            if (thisW != null) {
                stats["imp"] = N(thisW, "impressions"); stats["view"] = N(thisW, "views");
                stats["apply"] = N(thisW, "applies"); stats["join"] = N(thisW, "joins");
            }
            if (lastW != null) {
                stats["impL"] = N(lastW, "impressions"); stats["viewL"] = N(lastW, "views");
                stats["applyL"] = N(lastW, "applies"); stats["joinL"] = N(lastW, "joins");
            }
            if (rank != null) {
                stats["pos"] = N(rank, "realmPos"); stats["posN"] = N(rank, "realmTotal");
            }
            if (share != null) stats["newp"] = N(share, "newPlayers");
            if (comp != null) {
                // Clamped to at most 100, so 120 gives 100.
                stats["pct"] = Math.Min(100, N(comp, "pct"));
                var miss = new List<object>();
                var mm = Json.AsArray(GuildLuaUtil.Get(comp, "missing"));
                // Entries without a usable cn are skipped. At most 10 names are kept, each cut to
                // 12 characters plus an ellipsis.
                foreach (var m in mm) { var cn = GuildLuaUtil.Q(GuildLuaUtil.Get(GuildLuaUtil.D(m), "cn"), 12); if (cn != "" && miss.Count < 10) miss.Add(cn); }
                stats["missing"] = miss;
            }
            rec["stats"] = stats;
            var inbox = new List<object>();
            var pend = Json.AsArray(GuildLuaUtil.Get(j, "pending"));
            foreach (var o in pend) {
                // Non-object entries are skipped before the cap check, so only kept items count
                // toward MaxInbox.
                var r = GuildLuaUtil.D(o); if (r == null) continue;
                if (inbox.Count >= MaxInbox) break;
                var aid = (long)GuildLuaUtil.Num(GuildLuaUtil.Get(r, "applyId"));
                // Applications need a positive applyId; the others are dropped.
                if (aid <= 0) continue;
                var itemText = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "charText"), 48);
                var name = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "charName"), 32);
                var realm = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "realm"), 32);
                // With no charName, the part of charText before the first '·' becomes the name.
                if (name == "" && itemText != "") name = GuildLuaUtil.Q(itemText.Split('·')[0], 32);
                // When realm is empty, the name is split at the first hyphen: Name-Realm gives
                // name Name and realm Realm.
                if (realm == "" && name.Contains("-")) { var i = name.IndexOf('-'); realm = name.Substring(i + 1); name = name.Substring(0, i); }
                // A name holding whitespace, a pipe, a backslash or a double quote is blanked, not
                // cleaned.
                if (Regex.IsMatch(name, @"[\s|\\""]")) name = "";
                var clsF = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "classFile"), 16);
                var role = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "role"), 2);
                var item = new Dictionary<string, object>();
                item["id"] = aid; item["name"] = name; item["realm"] = realm; item["text"] = itemText;
                // Only an all-uppercase A-Z token is kept as the class file; anything else becomes
                // empty.
                item["cls"] = Regex.IsMatch(clsF, @"^[A-Z]+$") ? clsF : "";
                item["clsCn"] = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "cls"), 8);
                item["spec"] = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "spec"), 12);
                // Clamped to 0..999, then truncated by the cast: 450.7 gives 450.
                item["ilvl"] = (long)Math.Max(0, Math.Min(999, GuildLuaUtil.Num(GuildLuaUtil.Get(r, "ilvl"))));
                // Clamped to 0..100, then rounded: 99.6 gives 100.
                item["wcl"] = (long)Math.Round(Math.Max(0, Math.Min(100, GuildLuaUtil.Num(GuildLuaUtil.Get(r, "wcl")))));
                item["role"] = (role == "T" || role == "H" || role == "D") ? role : "";
                item["msg"] = GuildLuaUtil.Q(GuildLuaUtil.Get(r, "msg"), 80);
                item["at"] = Unix(GuildLuaUtil.Q(GuildLuaUtil.Get(r, "createdAt"), 25));
                // Stays a double with one decimal: 2.46 hours gives 2.5.
                item["wait"] = Math.Round(Math.Max(0, GuildLuaUtil.Num(GuildLuaUtil.Get(r, "waitHours"))), 1);
                item["urgent"] = GuildLuaUtil.True(GuildLuaUtil.Get(r, "urgent"));
                item["invitedAt"] = Unix(GuildLuaUtil.Q(GuildLuaUtil.Get(r, "gameInvitedAt"), 25));
                inbox.Add(item);
            }
            rec["inbox"] = inbox;
            var installed = new List<object>();
            foreach (var o in Json.AsArray(GuildLuaUtil.Get(j, "installed"))) {
                var token = GuildLuaUtil.Q(o, 32);
                // The cap uses continue, so the loop still walks the rest of the list but adds
                // nothing more.
                if (token == "" || installed.Count >= MaxInstalled) continue;
                // Tokens with whitespace, a pipe, a backslash or a double quote are skipped.
                if (Regex.IsMatch(token, @"[\s|\\""]")) continue;
                installed.Add(token);
            }
            // 空名单不写
            if (installed.Count > 0) rec["installed"] = installed;
            return rec;
        }
    }
}
