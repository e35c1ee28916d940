/*
 * Writes a guild recruiting list as static Lua files into the add-on folders of each retail or
 * forever client it finds. Sync is gated to once an hour by a shared stopwatch, which ForceNext
 * clears. Sync collects targets through Targets and AddWanted, then fetches each distinct game's
 * list once through Fetch. Row turns each guild into a positional Lua row, and Render wraps the
 * rows for each target. WriteIfChanged skips the updatedAt line, so a file is rewritten only when
 * the list itself changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DalvoVel {
    // 把公会招募列表写进 WTF 静态文件：玩家/插件读本地，不现场请求服务器。
    public static class GuildRecruitList {
        public const string FileName = "GuildRecruit.lua";
        public const int MaxItems = 30;
        public const int NoteMax = 120;
        /// <summary>
        /// Static, so one hourly gate is shared by every caller in the process; it is not running
        /// until the first Sync.
        /// </summary>
        private static readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// One hour in milliseconds: 60 × 60 × 1000 = 3,600,000.
        /// </summary>
        private const long GapMs = 60 * 60 * 1000;

        /// <summary>
        /// Describes one file to write: its path, its game, the Lua variable or field it assigns,
        /// and whether the shared ObvoRia table must be created first.
        /// </summary>
        public class Target {
            public string File;
            public string Game;
            public string Var;
            public bool Retail;
        }

        /// <summary>
        /// Reset stops the stopwatch, so the next Sync finds it not running and passes the gate
        /// even without force.
        /// </summary>
        public static void ForceNext() { _sw.Reset(); }

        public static List<Target> Targets(string root, Config cfg) {
            var list = new List<Target>();
            var roots = new List<string>();
            if (!string.IsNullOrEmpty(root)) roots.Add(root);
            // ForeverRoot is added unless it equals root, ignoring case and trailing backslashes,
            // so the same folder is not scanned twice.
            if (cfg != null && !string.IsNullOrEmpty(cfg.ForeverRoot)
                && !roots.Any(x => string.Equals(x.TrimEnd('\\'), cfg.ForeverRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                roots.Add(cfg.ForeverRoot);
            foreach (var r in roots) {
                foreach (var client in Guild.Clients(r)) {
                    var game = Guild.GameOfClient(client);
                    if (game != "retail" && game != "forever") continue;
                    var addons = Path.Combine(client, "Interface", "AddOns");
                    // Retail writes into the core subfolder under a field of the shared
                    // ObvoRia table. The other add-ons get a global variable at the folder
                    // top.
                    if (game == "retail") AddWanted(list, client, addons, "ObvoRia", "core", "ObvoRia.GUILD_RECRUIT", true);
                    else {
                        AddWanted(list, client, addons, "ObvoRia_Forever", null, "ObvoRiaForeverRecruit", false);
                        AddWanted(list, client, addons, "ObvoRia_Forever_Guild", null, "ObvoRiaForeverRecruit", false);
                    }
                    // GuildInsight gets its own target for both game kinds, in addition to the
                    // per-game folders above.
                    AddWanted(list, client, addons, "GuildInsight", null, "GuildInsightRecruit", false);
                }
            }
            return list;
        }

        private static void AddWanted(List<Target> list, string client, string addons, string folder, string core, string var, bool retail) {
            var dir = Path.Combine(addons, folder);
            var toc = Path.Combine(dir, folder + ".toc");
            var file = core == null ? Path.Combine(dir, FileName) : Path.Combine(dir, core, FileName);
            // Both checks must pass. The folder's own toc must exist and Writable's client check
            // must hold, and the file must already exist or be listed in that toc.
            if (!GuildLuaUtil.Writable(client, dir, folder + ".toc") || !GuildLuaUtil.Wanted(file, toc)) return;
            // The game is read from the client again, so each target carries the same value Sync
            // groups fetches by.
            list.Add(new Target { File = file, Game = Guild.GameOfClient(client), Var = var, Retail = retail });
        }

        // force=true 时忽略 1 小时门闩
        public static void Sync(string root, Config cfg, bool force) {
            // The gate holds only while the stopwatch runs, so a first call, a call after
            // ForceNext, or force true goes through.
            if (!force && _sw.IsRunning && _sw.ElapsedMilliseconds < GapMs) return;
            // Restarted before the target scan, so a call that finds no targets or whose fetch
            // fails still starts a new hour-long wait.
            _sw.Restart();
            var targets = Targets(root, cfg);
            if (targets.Count == 0) return;
            // This string lands on the updatedAt line, which WriteIfChanged skips, so a new minute
            // alone never rewrites a file.
            var now = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); // 北京时间给玩家看
            // Each game is fetched once and its rows are shared by all that game's targets; a
            // failed fetch skips only that game.
            foreach (var game in targets.Select(t => t.Game).Distinct().ToList()) {
                List<string> rows; int total; long featured;
                if (!Fetch(cfg, game, out rows, out total, out featured)) continue;
                int wrote = 0, same = 0;
                foreach (var t in targets.Where(x => x.Game == game)) {
                    try {
                        // Render runs per target because the variable name and the retail prefix
                        // differ between targets.
                        if (GuildLuaUtil.WriteIfChanged(t.File, Render(t, rows, total, now, featured), "updatedAt")) wrote++;
                        else same++;
                    } catch (Exception e) { Log.Write("公会招募列表写入失败: " + e.Message); }
                }
                // Logs only when something was written, so a pass where every file is unchanged
                // stays quiet.
                if (wrote > 0) Log.Write("公会招募列表（" + game + "）：" + rows.Count + " 个公会，写入 " + wrote + " 个文件" + (same > 0 ? "，" + same + " 个没变" : ""));
            }
        }

        // 拉一次服务器；返回渲染好的行
        private static bool Fetch(Config cfg, string game, out List<string> rows, out int total, out long featured) {
            rows = new List<string>(); total = 0; featured = 0;
            Dictionary<string, object> resp; string body, err;
            int st = RouteApi.Call("GET", "/api/wow/forever/guilds?game=" + game + "&sort=hot&src=updater", null, cfg, out resp, out body, out err);
            object arr;
            // The guilds field must be an object array or an ArrayList. Anything else is logged
            // like a non-200 status, and the game is skipped.
            if (st != 200 || resp == null || !resp.TryGetValue("guilds", out arr) || !(arr is object[] || arr is System.Collections.ArrayList)) {
                Log.Write("公会招募列表拉取失败（" + game + "）HTTP " + st);
                return false;
            }
            var guilds = new List<Dictionary<string, object>>();
            foreach (var o in Json.AsArray(arr)) {
                var g = GuildLuaUtil.D(o); if (g == null) continue;
                if (GuildLuaUtil.True(GuildLuaUtil.Get(g, "hidden"))) continue; // 自报隐藏不进列表
                var gg = GuildLuaUtil.Q(GuildLuaUtil.Get(g, "game"), 12);
                if (gg != "" && gg != game) continue;                            // 别的游戏版本的数据不写进来
                // A guild needs a positive id and a non-empty name to be listed.
                if (GuildLuaUtil.Num(GuildLuaUtil.Get(g, "id")) <= 0) continue;
                if (GuildLuaUtil.Q(GuildLuaUtil.Get(g, "name"), 40) == "") continue;
                guilds.Add(g);
            }
            // total counts every guild that passed the filters, so it can exceed the 30 rows
            // actually written.
            total = guilds.Count;
            // Two passes keep the server's order within each group: open guilds first, then full
            // ones, cut to MaxItems. With 25 open and 10 full guilds, the rows are the 25 open
            // ones plus the first 5 full ones.
            var shown = guilds.Where(g => !GuildLuaUtil.True(GuildLuaUtil.Get(g, "full")))
                .Concat(guilds.Where(g => GuildLuaUtil.True(GuildLuaUtil.Get(g, "full")))).Take(MaxItems).ToList(); // 未招满的排前面
            foreach (var g in shown) rows.Add(Row(g));
            // Picks the open guild with the highest heat among the shown rows, and
            // OrderByDescending keeps the earlier of two tied guilds. With no positive heat,
            // featured stays 0 and Render leaves the line out.
            var f = shown.Where(g => !GuildLuaUtil.True(GuildLuaUtil.Get(g, "full")) && GuildLuaUtil.Num(GuildLuaUtil.Get(g, "heat")) > 0).OrderByDescending(g => GuildLuaUtil.Num(GuildLuaUtil.Get(g, "heat"))).FirstOrDefault();
            if (f != null) featured = (long)GuildLuaUtil.Num(GuildLuaUtil.Get(f, "id"));
            return true;
        }

        private static string Row(Dictionary<string, object> g) {
            // S reads a field, flattens it with Q to n characters and quotes it as a Lua string.
            Func<string, int, string> S = (k, n) => GuildLuaUtil.Lit(GuildLuaUtil.Q(GuildLuaUtil.Get(g, k), n));
            var wcl = GuildLuaUtil.D(GuildLuaUtil.Get(g, "wcl"));
            var rank = GuildLuaUtil.D(GuildLuaUtil.Get(wcl, "rank"));
            var needs = new List<string>();
            foreach (var n in Json.AsArray(GuildLuaUtil.Get(g, "need"))) {
                var s = GuildLuaUtil.Q(n, 12);
                // At most 8 needs are kept, each cut to 12 characters.
                if (s != "" && needs.Count < 8) needs.Add(GuildLuaUtil.Lit(s));
            }
            var server = GuildLuaUtil.Q(GuildLuaUtil.Get(g, "server"), 24);
            // Falls back to realm when server is empty.
            if (server == "") server = GuildLuaUtil.Q(GuildLuaUtil.Get(g, "realm"), 24);
            var region = GuildLuaUtil.Q(GuildLuaUtil.Get(g, "region"), 4).ToUpperInvariant();
            // Region is upper-cased, and an empty one defaults to CN.
            if (region == "") region = "CN";
            var upd = GuildLuaUtil.Q(GuildLuaUtil.Get(g, "updated_at"), 40);
            if (upd.Length > 10) upd = upd.Substring(0, 10); // 只留日期
            var rgGame = GuildLuaUtil.Q(GuildLuaUtil.Get(g, "game"), 12);
            // The rule-set column is filled only for forever guilds; other guilds get an empty
            // string.
            var realmField = rgGame == "forever" ? GuildLuaUtil.Q(GuildLuaUtil.Get(g, "realm"), 12) : "";
            var sched = GuildLuaUtil.D(GuildLuaUtil.Get(g, "schedule"));
            var days = "";
            foreach (var d in Json.AsArray(GuildLuaUtil.Get(sched, "days"))) {
                var n = (int)GuildLuaUtil.Num(d);
                // Keeps each weekday number from 1 to 7 once, as a digit, in input order: [5, 1,
                // 5, 9] gives "51".
                if (n >= 1 && n <= 7 && days.IndexOf((char)('0' + n)) < 0) days += (char)('0' + n);
            }
            var tFrom = GuildLuaUtil.Q(GuildLuaUtil.Get(sched, "start"), 5);
            var tTo = GuildLuaUtil.Q(GuildLuaUtil.Get(sched, "end"), 5);
            // An end time appears only after a start: 20:00 and 23:00 give 20:00-23:00, a start
            // alone gives 20:00, and an end alone gives an empty slot.
            var tSlot = tFrom != "" ? tFrom + (tTo != "" ? "-" + tTo : "") : "";
            // Rows are positional tables, so this order must match the column comment Render
            // writes. Heat, the last column, is rounded to one decimal and printed with the
            // invariant culture: 12.34 gives 12.3, and 7.0 gives 7.
            return new StringBuilder().Append("        { ")
                .Append((long)GuildLuaUtil.Num(GuildLuaUtil.Get(g, "id"))).Append(", ")
                .Append(S("name", 40)).Append(", ")
                .Append(S("faction", 8)).Append(", ")
                .Append(GuildLuaUtil.Lit(server)).Append(", ")
                .Append(GuildLuaUtil.Lit(region)).Append(", ")
                .Append(S("goal", 16)).Append(", ")
                .Append(needs.Count > 0 ? "{ " + string.Join(", ", needs.ToArray()) + " }" : "{}").Append(", ")
                .Append(S("size", 16)).Append(", ")
                .Append(S("loot_rule", 16)).Append(", ")
                .Append(GuildLuaUtil.Lit(GuildLuaUtil.Q(GuildLuaUtil.Get(wcl, "headline"), 40))).Append(", ") // WCL 文案
                .Append((long)GuildLuaUtil.Num(GuildLuaUtil.Get(rank, "server"))).Append(", ") // 服务器排名
                .Append((long)GuildLuaUtil.Num(GuildLuaUtil.Get(wcl, "raiders"))).Append(", ")
                .Append(S("note", NoteMax)).Append(", ")
                .Append(GuildLuaUtil.True(GuildLuaUtil.Get(g, "full")) ? "true" : "false").Append(", ")
                .Append(GuildLuaUtil.Lit(upd)).Append(", ")
                .Append(GuildLuaUtil.Lit(realmField)).Append(", ")
                .Append(GuildLuaUtil.Lit(days)).Append(", ")
                .Append(GuildLuaUtil.Lit(tSlot)).Append(", ")
                .Append(Math.Round(GuildLuaUtil.Num(GuildLuaUtil.Get(g, "heat")), 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" },").ToString();
        }

        /// <summary>
        /// This overload passes featured 0, so the featured line is left out.
        /// </summary>
        public static string Render(Target t, List<string> rows, int total, string now) { return Render(t, rows, total, now, 0); }

        public static string Render(Target t, List<string> rows, int total, string now, long featured) {
            var b = new StringBuilder();
            b.Append("-- 自动生成（ObvoRia 更新器 ← /api/wow/forever/guilds?game=").Append(t.Game).Append("），⛔ 别手改：更新器每小时覆盖。\n");
            b.Append("-- 只带公开字段，不带联系方式；详情 / 申请去网站或小程序。\n");
            // Retail assigns a field of a shared table, so the table is created first if nothing
            // else has created it.
            if (t.Retail) b.Append("ObvoRia = ObvoRia or {}\n");
            b.Append(t.Var).Append(" = {\n");
            b.Append("    game = ").Append(GuildLuaUtil.Lit(t.Game)).Append(", total = ").Append(total).Append(",\n");
            // Kept on its own line so the updatedAt skip in WriteIfChanged drops only the
            // timestamp.
            b.Append("    updatedAt = ").Append(GuildLuaUtil.Lit(now)).Append(",\n");
            if (featured > 0) b.Append("    featured = { id = ").Append(featured).Append(" },   -- 精选公会位 = 本周热度第一\n");
            b.Append("    -- { id, 名字, 阵营, 服务器, 大区, 目标, {招募职业…}, 规模, 拾取, WCL 进度, 服务器排名, 团员数, 简介, 已招满, 更新日, 规则集, 活动日, 活动时段, 热度 }\n");
            b.Append("    items = {\n");
            foreach (var r in rows) b.Append(r).Append('\n');
            b.Append("    },\n}\n");
            return b.ToString();
        }
    }
}
