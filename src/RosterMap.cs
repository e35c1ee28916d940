/*
 * Reconciles a guild roster snapshot, read from game SavedVariables text, against a claim map
 * parsed from a JSON sync package, and turns the pair into status rows. FromPackage and Parse
 * build an RMap, while ReadSnaps and SnapsFromSv build Snap lists. Pick then chooses one snapshot.
 * Match pairs each roster character with its claims, ranks a player's mains against alts, and adds
 * rows for claims that match nobody. Counts, StatusText, LastOnlineText and ClaimReminder only
 * format those rows. HitPick is independent: it picks a key from the named rectangles that contain
 * a point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace DalvoVel
{
    /// <summary>
    /// 花名册映射：游戏公会名册快照 ↔ 认领名单 对账。
    /// </summary>
    public static class RosterMap
    {
        /// <summary>
        /// These strings are both the Row.Status values and the claim State values that Match
        /// compares against, so OK, PENDING and CONFLICT must match what the sync package stores.
        /// </summary>
        public const string OK = "ok";
        public const string ALT = "alt";
        public const string UNCLAIMED = "unclaimed";
        public const string PENDING = "pending";
        public const string CONFLICT = "conflict";
        public const string LEFT = "left";

        /// <summary>
        /// Match sorts rows by their position in this array, so conflicts come first and alts last.
        /// Counts uses the same array as its fixed key set.
        /// </summary>
        public static readonly string[] Order = new[] { CONFLICT, PENDING, UNCLAIMED, LEFT, OK, ALT };

        /// <summary>快照超过此时长视为陈旧</summary>
        public const long StaleSec = 3 * 86400;

        // ---------- 数据结构 ----------
        public class RChar { public string Name = "", Realm = "", Game = "", State = "", Src = "", By = ""; }
        /// <summary>
        /// Pid may be empty, and Match then never links this member's characters to one another.
        /// </summary>
        public class RMember { public string Pid = "", Nick = "", Role = "", Phone = "", Wx = ""; public List<RChar> Chars = new List<RChar>(); }
        public class RMap { public long Gid, At, RosterAt; public List<RMember> Members = new List<RMember>(); }
        /// <summary>
        /// LastOnlineDays is -1 when the snapshot entry had no lastOnlineDays key, which keeps it
        /// apart from 0 (online).
        /// </summary>
        public class SnapMember { public string Name = "", Realm = "", Cls = "", Rank = ""; public long Lv, LastOnlineDays = -1, RankIdx; }
        public class Snap { public string Key = "", GName = "", GRealm = "", Game = ""; public long At, Total, N, Full; public List<SnapMember> Members = new List<SnapMember>(); }
        /// <summary>
        /// A Row holds either one roster character or one claimed character with no roster match.
        /// </summary>
        public class Row
        {
            public string Char = "", Realm = "", Cls = "", Rank = "", Nick = "", Phone = "", Wx = "", Pid = "", Status = "";
            /// <summary>
            /// Rows built for left claims keep Lv at -1 because they have no snapshot data.
            /// </summary>
            public long Lv = -1, LastOnlineDays = -2; // -2 = 无快照
        }

        // ---------- 工具 ----------
        private static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture) ?? ""; }
        /// <summary>
        /// Any non-numeric, overflowing or unconvertible value gives 0. Numbers are floored, so
        /// "3.9" becomes 3 and -1.5 becomes -2.
        /// </summary>
        private static long N(object o)
        {
            // Booleans are rejected on purpose, because Convert would otherwise turn true into 1.
            if (o == null || o is bool) return 0;
            try { return Convert.ToInt64(Math.Floor(Convert.ToDouble(o, CultureInfo.InvariantCulture))); }
            catch { return 0; }
        }
        /// <summary>
        /// A null dictionary yields null, so nested lookups such as G(G(pkg, "sync"), "rmap") need
        /// no checks in between.
        /// </summary>
        private static object G(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v : null; }
        /// <summary>
        /// Removes every whitespace character, so "Burning Blade" and "BurningBlade" compare equal.
        /// </summary>
        private static string NoWs(string s) { var sb = new StringBuilder(); foreach (var c in s ?? "") if (!char.IsWhiteSpace(c)) sb.Append(c); return sb.ToString(); }

        // ---------- 解析 ----------
        /// <summary>从 sync 包解析 rmap（Json.Parse 的 Dictionary）。null = 无映射。</summary>
        public static RMap FromPackage(Dictionary<string, object> pkg)
        {
            if (pkg == null) return null;
            var sync = G(pkg, "sync") as Dictionary<string, object>;
            // A rmap nested under "sync" wins over a top-level one.
            return Parse(G(sync, "rmap") ?? G(pkg, "rmap"));
        }

        public static RMap Parse(object o)
        {
            var d = o as Dictionary<string, object>;
            // Only format version 1 is accepted. A missing "v" reads as 0 and also yields null.
            if (d == null || N(G(d, "v")) != 1) return null;
            var m = new RMap { Gid = N(G(d, "gid")), At = N(G(d, "at")), RosterAt = N(G(d, "rosterAt")) };
            foreach (var o1 in Json.AsArray(G(d, "members")))
            {
                // Array entries that are not objects are skipped rather than failing the whole
                // map.
                var md = o1 as Dictionary<string, object>; if (md == null) continue;
                var mem = new RMember
                {
                    Pid = S(G(md, "pid")), Nick = S(G(md, "nick")), Role = S(G(md, "role")),
                    Phone = S(G(md, "phone")), Wx = S(G(md, "wx")),
                };
                foreach (var o2 in Json.AsArray(G(md, "chars")))
                {
                    var cd = o2 as Dictionary<string, object>; if (cd == null) continue;
                    var c = new RChar
                    {
                        Name = S(G(cd, "name")), Realm = S(G(cd, "realm")), Game = S(G(cd, "game")),
                        State = S(G(cd, "state")), Src = S(G(cd, "src")), By = S(G(cd, "by")),
                    };
                    // Characters with no name are dropped, because they could never match a roster
                    // name.
                    if (c.Name != "") mem.Chars.Add(c);
                }
                // A member survives if it has either a pid or at least one named character.
                if (mem.Pid != "" || mem.Chars.Count > 0) m.Members.Add(mem);
            }
            return m;
        }

        /// <summary>从 SavedVariables 文本解析 rosterSnaps；game 为该文件所属游戏（WOW/WOW_CN）</summary>
        public static List<Snap> SnapsFromSv(string text, string game)
        {
            var list = new List<Snap>();
            var g = LuaLit.Global(text, "GuildInsightDB");
            // If the global or its rosterSnaps table is missing, the result is an empty list
            // rather than null.
            var snaps = g != null ? g.Get("rosterSnaps") as LuaLit.Table : null;
            if (snaps == null) return list;
            // Only the keyed entries of rosterSnaps are read, and each one becomes a Snap with
            // that key.
            foreach (var e in snaps.Named)
            {
                var t = e.Value as LuaLit.Table; if (t == null) continue;
                var s = new Snap
                {
                    Key = e.Key, GName = S(t.Get("gname")), GRealm = S(t.Get("grealm")), Game = game ?? "",
                    At = N(t.Get("at")), Total = N(t.Get("total")), N = N(t.Get("n")), Full = N(t.Get("full")),
                };
                var mems = t.Get("members") as LuaLit.Table;
                if (mems != null) foreach (var o in mems.List)
                {
                    var mt = o as LuaLit.Table; if (mt == null) continue;
                    var m = new SnapMember
                    {
                        Name = S(mt.Get("n")), Realm = S(mt.Get("realm")), Cls = S(mt.Get("c")), Rank = S(mt.Get("rank")),
                        Lv = N(mt.Get("lv")), RankIdx = N(mt.Get("rankIdx")),
                        LastOnlineDays = mt.Get("lastOnlineDays") == null ? -1 : N(mt.Get("lastOnlineDays")),
                    };
                    if (m.Name != "") s.Members.Add(m);
                }
                // Snapshots with no named members are discarded, so Pick never returns an empty
                // roster.
                if (s.Members.Count > 0) list.Add(s);
            }
            return list;
        }

        /// <summary>读取 SavedVariables 文件（允许文件正被写入，读取失败的文件跳过）</summary>
        public static List<Snap> ReadSnaps(IEnumerable<KeyValuePair<string, string>> files)
        {
            var list = new List<Snap>();
            foreach (var f in files)
            {
                try
                {
                    string text;
                    // Sharing ReadWrite and Delete lets the read succeed while the game still
                    // holds the file open. Any exception, whether in reading or in parsing, skips
                    // just that file.
                    using (var fs = new FileStream(f.Key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        text = sr.ReadToEnd();
                    list.AddRange(SnapsFromSv(text, f.Value));
                }
                catch { }
            }
            return list;
        }

        /// <summary>优先公会名+游戏匹配，再按时间最新</summary>
        public static Snap Pick(List<Snap> snaps, string gname, string game)
        {
            // An empty requested game accepts every snapshot, and a snapshot with no game tag is
            // accepted for any game.
            var cand = snaps.Where(s => string.IsNullOrEmpty(game) || s.Game == "" || s.Game == game);
            // The newest snapshot with the exact guild name wins. If gname is empty or nothing
            // matches it, the newest candidate of any guild is used, and null comes back when
            // there are no candidates.
            return (!string.IsNullOrEmpty(gname) ? cand.Where(s => s.GName == gname).OrderByDescending(s => s.At).FirstOrDefault() : null)
                ?? cand.OrderByDescending(s => s.At).FirstOrDefault();
        }

        // ---------- 对账 ----------
        /// <summary>角色匹配：名相同 && (任一方无域 || 域相同，忽略空白)</summary>
        public static bool SameChar(string an, string ar, string bn, string br)
        {
            // Names must match exactly, with case-sensitive ordinal comparison. For example,
            // ("Ann", "Burning Blade", "Ann", "BurningBlade") matches, and ("Ann", "", "Ann",
            // "Stormrage") matches because one realm is empty.
            if (!string.Equals(an ?? "", bn ?? "", StringComparison.Ordinal)) return false;
            var x = NoWs(ar); var y = NoWs(br);
            return x == "" || y == "" || string.Equals(x, y, StringComparison.Ordinal);
        }

        /// <summary>
        /// 快照 × 认领映射 → 对账行。game 为 WOW/WOW_CN（区分服端）。
        /// 没有快照（snap=null）时只列认领映射，不给"退会"判断（无名单可比）。
        /// </summary>
        public static List<Row> Match(Snap snap, RMap rmap, string game)
        {
            var rows = new List<Row>();
            var members = snap != null ? snap.Members : new List<SnapMember>();
            string gRealm = snap != null ? snap.GRealm : "";

            // Flattened (member, character) pairs filtered by game. The indices into this list are
            // what hit records.
            var mapChars = new List<KeyValuePair<RMember, RChar>>();
            if (rmap != null)
                foreach (var m in rmap.Members)
                    foreach (var c in m.Chars)
                        if (string.IsNullOrEmpty(game) || c.Game == "" || c.Game == game)
                            mapChars.Add(new KeyValuePair<RMember, RChar>(m, c));

            // 第一遍：对每个游戏角色收集全部匹配
            var perInfo = new Dictionary<int, List<KeyValuePair<RMember, RChar>>>();
            // Collects the indices of claims matched by at least one roster character. The second
            // pass uses the rest as left rows.
            var hit = new HashSet<int>();
            for (int i = 0; i < members.Count; i++)
            {
                var c = members[i];
                // A roster entry without its own realm is matched using the guild realm.
                string realm = c.Realm != "" ? c.Realm : gRealm;
                var infos = new List<KeyValuePair<RMember, RChar>>();
                for (int k = 0; k < mapChars.Count; k++)
                    if (SameChar(c.Name, realm, mapChars[k].Value.Name, mapChars[k].Value.Realm)) { infos.Add(mapChars[k]); hit.Add(k); }
                perInfo[i] = infos;
            }

            // 同一 pid 对上多个角色时，只有「最像本尊」的那条（等级高优先，同级取认领序靠前）算主号，其余标小号
            var pidDone = new Dictionary<string, int>();
            // pidDone maps each pid to the roster index of its main. Only roster characters with
            // exactly one claim in state OK compete. A later one takes over when its level is
            // higher, or when levels tie and its claim sits earlier in the member's Chars list.
            // For example, pid P claims A (lv 60) then B (lv 70): B becomes the main and A becomes
            // ALT.
            for (int i = 0; i < members.Count; i++)
            {
                var infos = perInfo[i];
                if (infos.Count != 1 || infos[0].Value.State != OK) continue;
                string pid = infos[0].Key.Pid;
                if (pid == "") continue;   // 没有 pid 的认领互不相干，不凭空归成一个人
                int prev;
                if (!pidDone.TryGetValue(pid, out prev)) { pidDone[pid] = i; continue; }
                if (members[i].Lv < members[prev].Lv) continue;
                // IndexOf finds the claim object by reference, because RChar does not override
                // Equals.
                if (members[i].Lv == members[prev].Lv && infos[0].Key.Chars.IndexOf(infos[0].Value) >= perInfo[prev][0].Key.Chars.IndexOf(perInfo[prev][0].Value)) continue;
                pidDone[pid] = i;
            }

            for (int i = 0; i < members.Count; i++)
            {
                var c = members[i];
                // Row.Realm keeps the snapshot's own realm, even when the guild realm was used for
                // matching.
                var row = new Row { Char = c.Name, Realm = c.Realm, Cls = c.Cls, Lv = c.Lv, Rank = c.Rank, LastOnlineDays = c.LastOnlineDays };
                var infos = perInfo[i];
                if (infos.Count == 0) { row.Status = UNCLAIMED; }
                else
                {
                    // Contact fields come from the first matching claim unless the conflict branch
                    // clears them.
                    var info = infos[0].Key;
                    row.Nick = info.Nick; row.Phone = info.Phone; row.Wx = info.Wx; row.Pid = info.Pid;
                    // This is true only when claims come from more than one distinct pid value. An
                    // empty pid counts as one value.
                    bool multi = infos.Select(x => x.Key.Pid).Distinct().Count() > 1;
                    if (multi || infos.Any(x => x.Value.State == CONFLICT))
                    {
                        row.Status = CONFLICT;
                        // With several owners, no single contact can be shown, so the nicknames
                        // are joined, for example "Ann / Bob", and pid, phone and wx are blanked.
                        if (multi) { row.Nick = string.Join(" / ", infos.Select(x => x.Key.Nick).Distinct().ToArray()); row.Phone = ""; row.Wx = ""; row.Pid = ""; }
                    }
                    else if (!infos.Any(x => x.Value.State == PENDING) && infos[0].Value.State == OK)
                        row.Status = pidDone.ContainsKey(info.Pid) && pidDone[info.Pid] != i ? ALT : OK;
                    else row.Status = PENDING;
                }
                rows.Add(row);
            }

            // 第二遍：认领了但游戏名单里没有 = 退会（游戏有、映射无 = 未认领，归第一遍）
            if (snap != null)
                for (int k = 0; k < mapChars.Count; k++)
                    if (!hit.Contains(k))
                    {
                        // This pass runs only when a snapshot exists. Each claim that no roster
                        // character matched becomes a LEFT row with no class, rank or level.
                        var info = mapChars[k].Key; var ch = mapChars[k].Value;
                        rows.Add(new Row { Char = ch.Name, Realm = ch.Realm, Nick = info.Nick, Phone = info.Phone, Wx = info.Wx, Pid = info.Pid, Status = LEFT });
                    }

            // Rows are ordered by their Status index in Order, and ties are broken by ordinal
            // character name.
            return rows.OrderBy(r => Array.IndexOf(Order, r.Status)).ThenBy(r => r.Char, StringComparer.Ordinal).ToList();
        }

        public static Dictionary<string, int> Counts(List<Row> rows)
        {
            var c = new Dictionary<string, int>();
            // Every status is pre-set to 0 so that callers can index any key. Rows with a status
            // outside Order are not counted.
            foreach (var k in Order) c[k] = 0;
            foreach (var r in rows) if (c.ContainsKey(r.Status)) c[r.Status]++;
            return c;
        }

        public static string StatusText(string s)
        {
            switch (s)
            {
                case OK: return L.S("已对上", "Matched");
                case ALT: return L.S("小号", "Alt");
                case UNCLAIMED: return L.S("未认领", "Unclaimed");
                case PENDING: return L.S("待确认", "Pending");
                case CONFLICT: return L.S("冲突", "Conflict");
                case LEFT: return L.S("疑似离会", "Left?");
            }
            // Unknown status strings are returned unchanged.
            return s;
        }

        /// <summary>快照 lastOnlineDays → 列文字（-2 无快照，-1 未知，0 在线，n 天前）</summary>
        public static string LastOnlineText(long d)
        {
            if (d == -2) return "—";
            if (d < 0) return L.S("未知", "?");
            if (d == 0) return L.S("在线", "Online");
            return d + L.S(" 天前", "d ago");
        }

        /// <summary>认领提醒文本，有公会名时以公会名开头</summary>
        public static string ClaimReminder(int unclaimed, string gname)
        {
            // The unclaimed count is put into both language variants.
            string head = string.IsNullOrEmpty(gname) ? "" : "【" + gname + "】";
            return head + L.S("名单认领提醒：游戏里还有 " + unclaimed + " 个角色没在小程序认领。"
                              + "请打开微信小程序「Obvoria」→ 公会 → 花名册，点自己的角色名完成认领（大号小号都认一下），"
                              + "方便团长排团和发通知。谢谢！",
                "Roster claim reminder: " + unclaimed + " characters in game are not claimed yet. "
                              + "Open the Obvoria mini program → Guild → Roster and tap your character names to claim them. Thanks!");
        }

        /// <summary>
        /// A null snapshot counts as stale. StaleSec is 259200 seconds, so a snapshot exactly that
        /// old is still fresh and one second more makes it stale.
        /// </summary>
        public static bool Stale(Snap s, long now) { return s == null || now - s.At > StaleSec; }

        /// <summary>当前 Unix 时间（秒）</summary>
        public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    }

    /// <summary>命中选择：未命中 _ov_bg 时取第一个命中；命中 _ov_bg 后取其后最近的命中；无命中返回空串</summary>
    public static class HitPick
    {
        /// <summary>
        /// Hits are checked in enumeration order. Once any _ov_bg key contains the point, each
        /// later containing hit replaces the result, so [a, p_ov_bg, b, c] gives c, [a, b] gives a,
        /// and [p_ov_bg] gives p_ov_bg.
        /// </summary>
        public static string At(IEnumerable<KeyValuePair<string, System.Drawing.RectangleF>> hits, float x, float y)
        {
            string first = null, ovbg = null;
            bool hasAny = false;
            foreach (var r in hits)
            {
                if (!r.Value.Contains(x, y)) continue;
                if (first == null) first = r.Key;
                if (r.Key.EndsWith("_ov_bg", StringComparison.Ordinal)) { hasAny = true; ovbg = r.Key; }
                else if (hasAny) ovbg = r.Key; // 已见过 ov_bg→ 记下最近的非 bg 命中
            }
            return hasAny ? ovbg : (first ?? "");
        }
    }
}
