/*
 * Builds a per-realm Lua snapshot of the shared board from a JSON feed and writes it as Board.lua
 * into each installed addon folder for that realm. The three entry points collect candidate addon
 * folders and hand them to Sync. Sync drops unusable folders and throttles each realm through the
 * shared _last timestamps under a lock. It then fetches once, renders once through ToLua, and
 * writes the same text into every folder. Rendering passes every free-text value through Q and
 * replaces unknown kinds, titles, classes and realms with fixed defaults, so only listed values
 * reach the file. Write leaves a file alone when only its updated line would change, and otherwise
 * swaps in a temp file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoVel
{
    // 共建看板：拉 feed 的 /api/wow/board/brief?realm=，分服写进对应包的 Board.lua。
    // 分服写法：retail 写 _retail_ 的包；forever / titan 写每台装好的客户端各一份。
    public static class Board
    {
        public const string Api = "/api/wow/board/brief";
        public const string FileName = "Board.lua";
        /// <summary>
        /// Maps each realm to the time of its last sync attempt. It is read and written only inside
        /// lock(_lock), because several callers may sync at once.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _last = new Dictionary<string, DateTime>();
        private static readonly object _lock = new object();
        const long MinGapMs = 600000;     // 每分片自己 10 分钟节流：共建看板一天动几次
        /// <summary>
        /// When any target folder lacks Board.lua, the one-minute gap replaces the ten-minute one.
        /// Manual calls ignore both gaps.
        /// </summary>
        const long MissingGapMs = 60000;  // 本地缺 Board.lua 时单独加速补种，别等看板的常规节流

        static readonly HashSet<string> Realms = new HashSet<string>(StringComparer.Ordinal) { "retail", "forever", "titan" };
        static readonly HashSet<string> Kinds = new HashSet<string>(StringComparer.Ordinal) { "bug", "feat", "rot", "data", "prop", "spec" };
        static readonly HashSet<string> Titles = new HashSet<string>(StringComparer.Ordinal) { "builder", "senior", "core" };
        static readonly HashSet<string> Classes = new HashSet<string>(StringComparer.Ordinal) {
            "WARRIOR", "PALADIN", "HUNTER", "ROGUE", "PRIEST", "DEATHKNIGHT", "SHAMAN",
            "MAGE", "WARLOCK", "MONK", "DRUID", "DEMONHUNTER", "EVOKER" };
        static readonly Regex Url = new Regex(@"(https?://|www\.)\S*", RegexOptions.IgnoreCase);

        // 各列表上限
        const int MaxItems = 30;          // 每个状态最多带几条
        const int MaxPeople = 10;         // 开发榜
        const int MaxBackers = 3;         // 每条需求随带的打赏前 N
        const int MaxTops = 3;            // 留言赏最高
        const int MaxEveryone = 15;       // 全端项目每个状态的上限

        // ---- 三分片入口 ----
        public static void SyncRetail(string root, bool manual)
        {
            try
            {
                if (string.IsNullOrEmpty(root)) return;
                // Retail writes a single copy, into the ObvoRia folder under _retail_.
                string dir = Path.Combine(root, "_retail_", "Interface", "AddOns", "ObvoRia");
                // Writable looks for this .toc name, so a folder where ObvoRia.toc isn't present
                // is skipped.
                Sync("retail", new[] { dir }, "ObvoRia.toc", manual);
            }
            catch (Exception e) { Log.Write("共建看板（正式服）同步失败: " + e.Message); }
        }
        public static void SyncForever(string fvRoot, ForeverManifest m, bool manual)
        {
            try
            {
                if (string.IsNullOrEmpty(fvRoot) || m == null) return;
                // 每台装好的客户端各一份
                var dirs = new List<string>();
                // Each flavor from ForeverAddon.Targets adds one AddOns folder. Sync later drops
                // the ones not installed and any case-insensitive duplicates.
                foreach (ForeverAddon.Flavor f in ForeverAddon.Targets(fvRoot, m))
                    dirs.Add(Path.Combine(f.Dir, "Interface", "AddOns", "ObvoRia_Forever"));
                Sync("forever", dirs, "ObvoRia_Forever.toc", manual);
            }
            catch (Exception e) { Log.Write("共建看板（无限）同步失败: " + e.Message); }
        }
        // 时光服分服：包名 ObvoRia_Titan，realm=titan
        public static void SyncTitan(string ttRoot, TitanManifest m, bool manual)
        {
            try
            {
                if (string.IsNullOrEmpty(ttRoot) || m == null) return;
                var dirs = new List<string>();
                // Titan targets come back as ForeverAddon.Flavor values, but the folder path comes
                // from TitanAddon.AddonDir instead of a fixed join.
                foreach (ForeverAddon.Flavor f in TitanAddon.Targets(ttRoot, m))
                    dirs.Add(TitanAddon.AddonDir(f));
                Sync("titan", dirs, "ObvoRia_Titan.toc", manual);
            }
            catch (Exception e) { Log.Write("共建看板（时光服）同步失败: " + e.Message); }
        }
        /// <summary>
        /// A folder qualifies only if it exists, contains the given .toc and is not flagged by
        /// DevData.NoDataByAddon. A folder that fails any check is skipped without logging.
        /// </summary>
        public static bool Writable(string addonDir, string toc)
        {
            if (string.IsNullOrEmpty(addonDir) || !Directory.Exists(addonDir)) return false;
            if (!File.Exists(Path.Combine(addonDir, toc))) return false;
            if (DevData.NoDataByAddon(addonDir)) return false;   // 开发档：不写真档产物
            return true;
        }
        public static void Sync(string realm, IEnumerable<string> addonDirs, string toc, bool manual)
        {
            try
            {
                // The realm must equal one of the three lowercase literals under ordinal
                // comparison. A null realm becomes "" and is rejected.
                if (!Realms.Contains(realm ?? "")) return;
                // realm 是写进每个 Board.lua 的筛选键——只接受字面三值
                List<string> dirs = new List<string>(addonDirs ?? new string[0]);
                dirs.RemoveAll(dir => !Writable(dir, toc));
                // Duplicates that differ only in letter case collapse to the first spelling seen,
                // so no folder is written twice.
                dirs = dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();   // 大小写折叠去重
                if (dirs.Count == 0) return;
                // Worked example: if one of two clients lacks Board.lua, a non-manual call 90 s
                // after the last sync proceeds (90000 ≥ 60000). With both files present, the same
                // call returns until 600000 ms have passed.
                bool missing = dirs.Exists(dir => !File.Exists(Path.Combine(dir, FileName)));   // 有目录缺 Board.lua 时走短节流补种
                lock (_lock)
                {
                    DateTime last;
                    if (!_last.TryGetValue(realm, out last)) last = DateTime.MinValue;
                    double ago = (DateTime.Now - last).TotalMilliseconds;
                    if (!manual && ago < (missing ? MissingGapMs : MinGapMs)) return;
                    // The stamp is taken before fetching, so concurrent callers for the same realm
                    // return early. A failed fetch also still waits out the gap.
                    _last[realm] = DateTime.Now;
                }

                // Fetch and ToLua run outside the lock, once per call, and the resulting string is
                // reused for every folder.
                Dictionary<string, object> d = Fetch(realm);
                if (d == null) return;                   // 拉不到就不动原文件
                string lua = ToLua(d, realm);
                if (lua == null) return;
                foreach (string dir in dirs)
                {
                    // Each folder has its own try, so one locked or read-only folder does not stop
                    // the others from being written.
                    try { Write(dir, lua); }
                    catch (Exception e) { Log.Write("共建看板写入失败 " + realm + ": " + e.Message); }
                }
            }
            catch (Exception e) { Log.Write("共建看板同步失败 " + realm + ": " + e.Message); }
        }

        static void Write(string addonDir, string lua)
        {
            string path = Path.Combine(addonDir, FileName);
            // The comparison skips the updated line, so a refresh with unchanged data leaves the
            // file and its modification time untouched.
            if (File.Exists(path) && Body(File.ReadAllText(path, Encoding.UTF8)) == Body(lua)) return;   // 没变不碰盘
            string tmp = path + ".gi_tmp";
            File.WriteAllText(tmp, lua, new UTF8Encoding(false));
            // File.Replace needs an existing destination, so a first-time write moves the temp
            // file into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            Log.Write("共建看板已写入 " + Path.GetFileName(addonDir) + "\\Board.lua");
        }

        // 拉数据：按 AppInfo.Hosts 顺序逐个尝试
        static Dictionary<string, object> Fetch(string realm)
        {
            foreach (string host in AppInfo.Hosts)
            {
                try
                {
                    using (WebClient wc = Feed.Client())
                    {
                        // The realm is appended unencoded. Only the three whitelisted values reach
                        // this point through Sync.
                        string json = wc.DownloadString(host + Api + "?realm=" + realm);
                        // The limit is 2097152 characters (2 × 1024 × 1024). A longer response
                        // throws, and the loop moves on to the next host.
                        var ser = new JavaScriptSerializer { MaxJsonLength = 2097152 };
                        var d = ser.Deserialize<Dictionary<string, object>>(json);
                        // A response counts only if it is a JSON object with a doing or counts
                        // key. Anything else falls through to the next host, and null comes back
                        // after all hosts fail.
                        if (d != null && (d.ContainsKey("doing") || d.ContainsKey("counts"))) return d;
                    }
                }
                catch (Exception e) { Log.Write("共建看板拉取失败 " + host + ": " + e.Message); }
            }
            return null;
        }

        // 文件去掉「updated」那行后的内容：数据没变就别改文件
        public static string Body(string lua)
        {
            // Stripping CR makes CRLF and LF files compare equal. Every line whose text after
            // leading spaces starts with "updated" is dropped.
            var lines = lua.Replace("\r", "").Split('\n');
            return string.Join("\n", lines.Where(l => !l.TrimStart().StartsWith("updated")).ToArray());
        }

        public static string Q(object o, int max)
        {
            string s = Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
            s = Url.Replace(s, "");                                    // 署名/标题里不放链接
            s = s.Replace("¥", "").Replace("￥", "");
            var b = new StringBuilder();
            foreach (char c in s) b.Append(c < 0x20 || c == 0x7F ? ' ' : c);   // 换行/制表/其他控制字符 → 空格
            s = System.Text.RegularExpressions.Regex.Replace(b.ToString(), @" {2,}", " ").Trim();
            if (s.Length > max) s = s.Substring(0, max);
            // Truncation can leave a lone high surrogate at the end. It is removed, so the result
            // may be one character shorter than max.
            if (s.Length > 0 && char.IsHighSurrogate(s[s.Length - 1])) s = s.Substring(0, s.Length - 1);   // 不切断 UTF-16 代理对
            var q = new StringBuilder("\"");
            foreach (char c in s)
            {
                // Only quote and backslash need escaping here, because control characters were
                // already turned into spaces.
                if (c == '"' || c == '\\') q.Append('\\');
                q.Append(c);
            }
            return q.Append('"').ToString();
        }

        static int Int(object o)
        {
            // Null and booleans give 0, and so does any failed conversion (for example "abc" or an
            // out-of-range number). "12" gives 12.
            if (o == null || o is bool) return 0;                      // 布尔不当数字
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        static bool Bool(object o)
        {
            if (o is bool) return (bool)o;
            // A string is true only for "true" or "1", ignoring case and surrounding spaces. Other
            // types go through Int, so 2 is true.
            if (o is string) { string t = ((string)o).Trim().ToLowerInvariant(); return t == "true" || t == "1"; }
            return Int(o) != 0;
        }

        static object Get(Dictionary<string, object> d, string k)
        {
            // A null dictionary yields null, which lets lookups into missing sections such as
            // counts or tops chain without checks.
            object o; return d != null && d.TryGetValue(k, out o) ? o : null;
        }

        static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            var raw = Get(d, k);
            // Yields only the object elements of an array. A string is excluded even though it is
            // enumerable, and a missing key yields nothing.
            if (raw == null || raw is string || !(raw is System.Collections.IEnumerable)) yield break;
            foreach (object o in (System.Collections.IEnumerable)raw)
                if (o is Dictionary<string, object>) yield return (Dictionary<string, object>)o;
        }

        static string Cls(object o)
        {
            string c = (Convert.ToString(o) ?? "").Trim().ToUpperInvariant();
            // Unknown class names become "". The whitelist values contain no quotes, so callers
            // insert them without Q.
            return Classes.Contains(c) ? c : "";
        }

        static string Who(Dictionary<string, object> p, bool withN)
        {
            var b = new StringBuilder("{ name = ")
                .Append(Q(Get(p, "name"), 40))
                .Append(", cls = \"").Append(Cls(Get(p, "cls"))).Append('"')
                .Append(", server = ").Append(Q(Get(p, "server"), 32));
            // The count is clamped to at least 0, so a negative n is written as 0.
            if (withN) b.Append(", n = ").Append(Math.Max(0, Int(Get(p, "n"))));
            return b.Append(" }").ToString();
        }

        // 一条需求构造一行 Lua（realm 可选）
        static string Item(Dictionary<string, object> e)
        {
            string kind = (Convert.ToString(Get(e, "kind")) ?? "").Trim().ToLowerInvariant();
            // Any kind outside the whitelist, including a missing one, is written as "prop".
            if (!Kinds.Contains(kind)) kind = "prop";
            bool hasDev = Bool(Get(e, "by_dev"));
            var b = new StringBuilder("    { ");
            b.Append("no = ").Append(Q(Get(e, "no"), 16));
            b.Append(", kind = ").Append(Q(kind, 8));
            string rl = (Convert.ToString(Get(e, "realm")) ?? "").Trim().ToLowerInvariant();
            // The per-item realm is optional. Unlike the file-level realm it also accepts "all",
            // and it is omitted when unrecognised.
            if (rl == "retail" || rl == "forever" || rl == "titan" || rl == "all") b.Append(", realm = ").Append(Q(rl, 8));
            b.Append(", title = ").Append(Q(Get(e, "title"), 120));
            // When by_dev is truthy, the author fields are written empty whatever the feed sent.
            if (hasDev)
            {   // 开发者发起的不署名
                b.Append(", author = \"\"");
                b.Append(", authorCls = \"\"");
                b.Append(", authorServer = \"\"");
                b.Append(", byDev = true");
            }
            else
            {
                b.Append(", author = ").Append(Q(Get(e, "author"), 40));
                b.Append(", authorCls = \"").Append(Cls(Get(e, "author_cls"))).Append('"');
                b.Append(", authorServer = ").Append(Q(Get(e, "author_server"), 32));
                b.Append(", byDev = false");
            }
            // Numeric fields are written only when their key is present, clamped to at least 0.
            // Absent keys stay nil on the Lua side.
            if (e.ContainsKey("power")) b.Append(", power = ").Append(Math.Max(0, Int(Get(e, "power"))));
            if (e.ContainsKey("power_n")) b.Append(", powerN = ").Append(Math.Max(0, Int(Get(e, "power_n"))));
            var backers = List(e, "backers").Take(MaxBackers).Select(p => Who(p, false)).ToList();
            if (backers.Count > 0) b.Append(", backers = { ").Append(string.Join(", ", backers)).Append(" }");
            if (e.ContainsKey("votes")) b.Append(", votes = ").Append(Math.Max(0, Int(Get(e, "votes"))));
            if (e.ContainsKey("pos")) b.Append(", pos = ").Append(Math.Max(0, Int(Get(e, "pos"))));
            // These three test for a non-null value. ver_from and ver_to test only key presence,
            // so a null there is written as "".
            if (Get(e, "started_at") != null) b.Append(", started = ").Append(Q(Get(e, "started_at"), 25));
            if (Get(e, "shipped_at") != null) b.Append(", shipped = ").Append(Q(Get(e, "shipped_at"), 25));
            if (Get(e, "version") != null) b.Append(", version = ").Append(Q(Get(e, "version"), 40));
            if (e.ContainsKey("ver_from")) b.Append(", verFrom = ").Append(Q(Get(e, "ver_from"), 16));
            if (e.ContainsKey("ver_to")) b.Append(", verTo = ").Append(Q(Get(e, "ver_to"), 16));
            if (e.ContainsKey("spec_id")) b.Append(", specId = ").Append(Math.Max(0, Int(Get(e, "spec_id"))));
            return b.Append(" },\n").ToString();
        }

        // 拼出 GI_BOARD 文件
        public static string ToLua(Dictionary<string, object> d, string realm)
        {
            // A null return here makes Sync write nothing.
            if (d == null || !Realms.Contains(realm ?? "")) return null;   // realm 字面三值白名单
            var sb = new StringBuilder();
            sb.Append("-- 由 ObvoRia 更新器生成，请勿手改（共建看板简报；下次登录 / 重载生效）\n");
            sb.Append("GI_BOARD = {\n");
            // today is cut to MaxPeople, i.e. 10 characters.
            sb.Append("  v = 2, realm = ").Append(Q(realm, 8)).Append(", today = ").Append(Q(Get(d, "today"), MaxPeople)).Append(",\n");
            // This must stay on its own line starting with "updated", or Body would no longer
            // ignore it and every refresh would rewrite the file.
            sb.Append("  updated = ").Append(Q(Get(d, "updated"), 32)).Append(",\n");
            var counts = Get(d, "counts") as Dictionary<string, object>;
            // If counts is missing, Get returns null for each field and every counter is written
            // as 0.
            sb.Append("  counts = { doing = ").Append(Math.Max(0, Int(Get(counts, "doing")))).Append(", next = ").Append(Math.Max(0, Int(Get(counts, "next")))).Append(", todo = ").Append(Math.Max(0, Int(Get(counts, "todo")))).Append(", week = ").Append(Math.Max(0, Int(Get(counts, "week")))).Append(" },\n");
            // All four status tables are always written, even when empty, with at most 30 items
            // each.
            foreach (string s in new[] { "doing", "next", "todo", "shipped" })
            {
                sb.Append("  ").Append(s).Append(" = {\n");
                foreach (var e in List(d, s).Take(MaxItems)) sb.Append(Item(e));
                sb.Append("  },\n");
            }
            var ev = Get(d, "everyone") as Dictionary<string, object>;    // 全端项目
            sb.Append("  everyone = {\n");
            foreach (string s in new[] { "doing", "todo", "next" })
            {
                sb.Append("   ").Append(s).Append(" = {\n");
                foreach (var e in List(ev, s).Take(MaxEveryone)) sb.Append(Item(e));
                sb.Append("   },\n");
            }
            sb.Append("  },\n");
            sb.Append("  people = {\n");
            foreach (var p in List(d, "people").Take(MaxPeople))
            {
                string pt = (Convert.ToString(Get(p, "title")) ?? "").Trim().ToLowerInvariant();   // 档位对不上就留空
                // A title outside builder, senior and core is written as "".
                if (!Titles.Contains(pt)) pt = "";
                sb.Append("    { name = ").Append(Q(Get(p, "name"), 40)).Append(", shipped = ").Append(Math.Max(0, Int(Get(p, "shipped")))).Append(", title = ").Append(Q(pt, 8)).Append(", cls = \"").Append(Cls(Get(p, "cls"))).Append('"').Append(", server = ").Append(Q(Get(p, "server"), 32)).Append(" },\n");
            }
            sb.Append("  },\n");
            var tops = Get(d, "tops") as Dictionary<string, object>;
            sb.Append("  tops = {\n");
            foreach (string t in new[] { "tip", "feat", "bug" })
            {
                // Tip rows leave out n, while feat and bug rows include it. Each list keeps at
                // most three rows.
                var rows = List(tops, t).Take(MaxTops).Select(rw => Who(rw, t != "tip")).ToList();
                // An empty list renders as "{}" rather than "{  }".
                sb.Append("    ").Append(t).Append(" = {").Append(rows.Count > 0 ? " " + string.Join(", ", rows) + " " : "").Append("},\n");
            }
            sb.Append("  },\n}\n");
            return sb.ToString();
        }
    }
}
