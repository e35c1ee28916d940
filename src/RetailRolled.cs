/*
 * Reads roll marks from the ObvoRia.lua SavedVariables of retail client accounts and uploads one
 * replace-mode body per known character. Tick drives the pass. SvFiles finds the files, and
 * ReadShared reads each one. Build parses the file's rollGotBy and characters tables, using Union
 * and Entries to gather per-suffix item sets, and Region picks the region from Config.wtf. Each
 * body is hashed with SHA-1 and compared with the hash stored for that character in a
 * tab-separated file, so unchanged bodies are not sent again. A stopwatch throttle and per-file
 * last-write times limit how often files are reread, and ForceNext clears both. Dump produces the
 * same bodies offline as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoVel
{
    /// <summary>已 roll 到同步：从零售版客户端的 SavedVariables 读取标记并上传</summary>
    public static class RetailRolled
    {
        /// <summary>
        /// Endpoint used by both Tick and Dump.
        /// </summary>
        public const string Path_ = "/api/wow/retail/rolled";

        /// <summary>
        /// Only these suffixes after '#' are kept; any other suffix drops the whole entry.
        /// </summary>
        static readonly string[] Diffs = new[] { "15", "16", "14", "17" };
        /// <summary>
        /// Files larger than 16 MiB are skipped before reading.
        /// </summary>
        const int MaxSv = 16 * 1024 * 1024;
        /// <summary>
        /// Characters whose marks total more than this across all buckets are skipped and logged,
        /// not uploaded.
        /// </summary>
        const int MaxItems = 2000;

        /// <summary>
        /// Measures time since the last pass; a stopped (reset) stopwatch means the next Tick runs
        /// regardless of the interval.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        static readonly object _lock = new object();
        /// <summary>
        /// Last-write time of each file at its last successful parse, keyed by path with case
        /// ignored.
        /// </summary>
        static readonly Dictionary<string, DateTime> _mtime = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public static void ForceNext()
        {
            _sw.Reset();
            lock (_lock) { _mtime.Clear(); }
        }
        public static DateTime LastAt = DateTime.MinValue;
        public static string LastMsg = "";
        /// <summary>
        /// Holds lines of the form "region|server|name&lt;TAB&gt;sha1" for bodies already accepted
        /// or rejected.
        /// </summary>
        static string DonePath { get { return Path.Combine(AppInfo.DataDir, "retail_rolled_sent.txt"); } }

        /// <summary>
        /// 从一份 ObvoRia.lua 文本里解出上传用的整角色集合。只收 characters 表里已知的角色。
        /// </summary>
        /// <remarks>
        /// rollGotBy 的键是角色 guid 或"名字-服务器"，值里的 itemId 标记为 true 的才算。
        /// </remarks>
        public static List<Dictionary<string, object>> Build(string svText, string region)
        {
            var outList = new List<Dictionary<string, object>>();
            if (string.IsNullOrEmpty(svText)) return outList;
            // Returns nothing when the file has no rollGotBy table or that table has no named
            // keys.
            var rg = LuaLit.Global(svText, "[\"rollGotBy\"]");
            if (rg == null || rg.Named.Count == 0) return outList;
            var chars = LuaLit.Global(svText, "[\"characters\"]");
            // Maps a guid to the character key, so rollGotBy entries keyed by guid resolve to a
            // "name-server" key.
            var guidToChar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var validChars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (chars != null)
                foreach (var kv in chars.Named)
                {
                    var vt = kv.Value as LuaLit.Table;
                    string cid = LuaLit.Fix(kv.Key);
                    validChars.Add(cid);
                    string g = vt == null ? null : vt.Get("guid") as string;
                    if (!string.IsNullOrEmpty(g)) guidToChar[g] = cid;
                }
            // Keys are visited in ordinal order, so the output list has a fixed order for the same
            // file.
            foreach (var kv in rg.Named.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string charKey;
                // A key that is not a known guid must itself be a known character key after Fix.
                if (!guidToChar.TryGetValue(kv.Key, out charKey))
                {
                    string plain = LuaLit.Fix(kv.Key);
                    // 对不上 characters 表的 Player-* guid 无法确定归属，跳过
                    if (kv.Key.StartsWith("Player-", StringComparison.Ordinal) || !validChars.Contains(plain)) continue;
                    charKey = plain;
                }
                int dash = charKey.IndexOf('-');
                // The split is at the first dash: "Name-Area-52" gives name "Name" and server
                // "Area-52"; a dash at the start or end skips the entry.
                if (dash <= 0 || dash >= charKey.Length - 1) continue;
                string name = charKey.Substring(0, dash), server = charKey.Substring(dash + 1);

                // A character with no true marks still gets a body with an empty byDiff; Tick
                // decides whether to send it.
                var bySelf = Union(kv.Value as LuaLit.Table);
                int total = bySelf.Values.Sum(s => s.Count);
                if (total > MaxItems)
                {
                    Log.Write("已 roll 到同步：" + charKey + " 标记 " + total + " 条超上限，跳过");
                    continue;
                }

                var byDiff = new Dictionary<string, object>();
                // Each set becomes an ascending list, so the same marks always serialize the same
                // way and give the same hash.
                foreach (var kv2 in bySelf) byDiff[kv2.Key] = kv2.Value.ToList();

                outList.Add(new Dictionary<string, object>
                {
                    { "region", region },
                    { "server", server },
                    { "name", name },
                    { "mode", "replace" },
                    { "byDiff", byDiff },
                });
            }
            return outList;
        }

        /// <summary>解成 diff→itemId 集合。带 #难度 的键只留 15/16/14/17。</summary>
        static SortedDictionary<string, SortedSet<long>> Union(LuaLit.Table specs)
        {
            // Keys without '#' land in the "" bucket.
            var u = new SortedDictionary<string, SortedSet<long>>(StringComparer.Ordinal);
            if (specs == null) return u;
            // Named values are taken before array values; entries that are not tables are ignored.
            foreach (var raw in specs.Named.Values.Concat(specs.List))
            {
                var t = raw as LuaLit.Table;
                if (t == null) continue;
                foreach (var kv in Entries(t))
                {
                    string key = kv.Key, pinned = "";
                    int hash = key.IndexOf('#');
                    // For example, "201#16" keeps bucket "16" and number 201, while "201#3" is
                    // dropped.
                    if (hash >= 0) { pinned = key.Substring(hash + 1); key = key.Substring(0, hash); if (!Diffs.Contains(pinned)) continue; }
                    long code;
                    // NumberStyles.None rejects signs and whitespace; the number before '#' only
                    // has to be a positive integer, and its marks merge into the bucket for its
                    // suffix.
                    if (!long.TryParse(key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out code) || code <= 0) continue;
                    var inner = kv.Value as LuaLit.Table;
                    if (inner == null) continue;
                    foreach (var kv2 in Entries(inner))
                    {
                        // Only a real bool true counts; false or a non-bool value is ignored.
                        if (!(kv2.Value is bool) || !(bool)kv2.Value) continue;
                        long sp;
                        // Item ids must lie between 1 and 9,999,999; for example,
                        // {[5]=true,[6]=false} under "201#16" adds only 5 to bucket "16".
                        if (!long.TryParse(kv2.Key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out sp) || sp <= 0 || sp >= 10000000L) continue;
                        SortedSet<long> set;
                        if (!u.TryGetValue(pinned, out set)) { set = new SortedSet<long>(); u[pinned] = set; }
                        set.Add(sp);
                    }
                }
            }
            return u;
        }

        /// <summary>Lua 表项：数组部先（键为 1..n），再具名键</summary>
        static IEnumerable<KeyValuePair<string, object>> Entries(LuaLit.Table t)
        {
            int i = 0;
            // Array values get keys "1", "2", and so on, so a list {true,true} yields items 1 and
            // 2.
            foreach (var v in t.List) yield return new KeyValuePair<string, object>((++i).ToString(System.Globalization.CultureInfo.InvariantCulture), v);
            foreach (var kv in t.Named) yield return kv;
        }

        /// <summary>Config.wtf 的 portal → 地区</summary>
        public static string Region(string clientDir)
        {
            try
            {
                var p = Path.Combine(clientDir ?? "", "WTF", "Config.wtf");
                if (File.Exists(p))
                    foreach (var ln in File.ReadAllLines(p))
                    {
                        // The first line that sets portal to two or three letters decides; case is
                        // ignored.
                        var m = Regex.Match(ln, "^\\s*SET\\s+portal\\s+\"([A-Za-z]{2,3})\"", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            var r = m.Groups[1].Value.ToUpperInvariant();
                            // Any portal other than US, EU, KR or TW, a missing file, or a read
                            // error gives CN.
                            return (r == "US" || r == "EU" || r == "KR" || r == "TW") ? r : "CN";
                        }
                    }
            }
            catch { }
            return "CN";
        }

        public static string Hash(Dictionary<string, object> body)
        {
            // The hash covers the whole serialized body, so a change in region, name, mode or any
            // mark changes it.
            string s = new JavaScriptSerializer().Serialize(body);
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>上传记录按（region,server,name）区分</summary>
        static string CharId(Dictionary<string, object> b)
        {
            // Lower-cased, so character keys that differ only by case share one stored hash.
            return (Convert.ToString(b["region"]) + "|" + Convert.ToString(b["server"]) + "|" + Convert.ToString(b["name"])).ToLowerInvariant();
        }

        static Dictionary<string, string> LoadDone()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(DonePath))
                    foreach (var ln in File.ReadAllLines(DonePath, Encoding.UTF8))
                    {
                        // Splits at the last tab; lines with no tab or starting with a tab are
                        // ignored.
                        int tab = ln.LastIndexOf('\t');
                        if (tab > 0) d[ln.Substring(0, tab)] = ln.Substring(tab + 1);
                    }
            }
            catch { }
            return d;
        }

        static void SaveDone(Dictionary<string, string> d)
        {
            // At most 500 entries are written; write errors are swallowed, so hashes kept only in
            // memory are lost.
            try { File.WriteAllLines(DonePath, d.Take(500).Select(kv => kv.Key + "\t" + kv.Value).ToArray(), Encoding.UTF8); } catch { }
        }

        public static List<string> SvFiles(string root)
        {
            var outList = new List<string>();
            foreach (var cl in Guild.Clients(root))
            {
                // Only client folders named _retail_ are used; trailing slashes are trimmed before
                // the name is taken.
                if (!string.Equals(Path.GetFileName(cl.TrimEnd('\\', '/')), "_retail_", StringComparison.OrdinalIgnoreCase)) continue;
                var acct = Path.Combine(cl, "WTF", "Account");
                try
                {
                    if (!Directory.Exists(acct)) continue;
                    // At most 30 account folders per client are checked, in the order the
                    // directory listing returns them.
                    foreach (var a in Directory.GetDirectories(acct).Take(30))
                    {
                        var f = Path.Combine(a, "SavedVariables", "ObvoRia.lua");
                        if (File.Exists(f)) outList.Add(f);
                    }
                }
                catch { }
            }
            return outList;
        }

        /// <summary>
        /// 读存档——共享读，允许游戏同时写入或删除。
        /// </summary>
        static string ReadShared(string p)
        {
            // Shares read, write and delete access, so the read works while the game holds or
            // replaces the file.
            using (var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>主流程入口：设置开启 + 10 分钟节流 + 按角色哈希去重</summary>
        public static void Tick(string root, Config cfg, bool force)
        {
            if (cfg == null || !cfg.RolledUp || string.IsNullOrEmpty(root)) return;
            lock (_lock)
            {
                // Unless forced, runs at most once every 600,000 ms (10 minutes); the stopwatch
                // restarts before any file is read.
                if (!force && _sw.IsRunning && _sw.ElapsedMilliseconds < 600000L) return;
                _sw.Restart();
                Dictionary<string, string> done = null;
                int up = 0, fail = 0, rej = 0;
                foreach (var f in SvFiles(root))
                {
                    List<Dictionary<string, object>> chars;
                    try
                    {
                        var fi = new FileInfo(f);
                        // Oversized files record no last-write time, so they are checked again on
                        // every pass.
                        if (fi.Length > MaxSv) continue;
                        var lw = fi.LastWriteTimeUtc;
                        DateTime t0;
                        // An unchanged last-write time skips the file unless forced.
                        if (!force && _mtime.TryGetValue(f, out t0) && t0 == lw) continue;
                        var cli = f;
                        // Five parent steps lead from
                        // .../WTF/Account/<account>/SavedVariables/ObvoRia.lua back to the
                        // client folder whose WTF/Config.wtf gives the region.
                        for (int up2 = 0; up2 < 5 && cli != null; up2++) cli = Path.GetDirectoryName(cli);
                        // The region comes from the client folder reached by climbing five levels
                        // from the file path.
                        chars = Build(ReadShared(f), Region(cli));
                        // Recorded once parsing succeeds, before any upload; a failed upload
                        // removes it again so the file is reread next pass.
                        _mtime[f] = lw;
                    }
                    catch (Exception ex) { Log.Write("已 roll 到同步：读存档失败 " + ex.Message); continue; }
                    if (chars.Count == 0) continue;
                    // The hash file is loaded only once a file yields characters.
                    if (done == null) done = LoadDone();
                    foreach (var body in chars)
                    {
                        string id = CharId(body), sha = Hash(body);
                        string prev;
                        // 已传过或被拒过且内容未变的跳过
                        bool hasPrev = done.TryGetValue(id, out prev);
                        if (hasPrev && prev == sha) continue;
                        // 从未传过且没有任何标记的角色不传
                        if (!hasPrev && ((Dictionary<string, object>)body["byDiff"]).Count == 0) continue;
                        Dictionary<string, object> resp; string x1, x2;
                        // 200 records the hash; 4xx responses other than 429 also record it; 429,
                        // 5xx and any other code count as failures to retry.
                        int code = RouteApi.Call("POST", Path_, body, cfg, out resp, out x1, out x2);
                        if (code == 200) { done[id] = sha; up++; }
                        else if (code >= 400 && code < 500 && code != 429)
                        {
                            // 被拒：记下哈希，内容变了再传
                            done[id] = sha; rej++;
                            Log.Write("已 roll 到同步：" + id + " 被拒 HTTP " + code + "（内容变了再传）");
                        }
                        else { fail++; Log.Write("已 roll 到同步：" + id + " 失败 HTTP " + code + "，下一轮再试"); _mtime.Remove(f); }
                    }
                }
                // Saves only when a hash changed; failures alone leave the file untouched.
                if (up + rej > 0) SaveDone(done);
                if (up + fail + rej > 0)
                {
                    Log.Write("已 roll 到同步：" + up + " 个角色已传" + (fail > 0 ? "，" + fail + " 个待重试" : "") + (rej > 0 ? "，" + rej + " 个被拒" : ""));
                    // LastMsg takes the worst outcome: retry, then rejected, then ok.
                    LastAt = DateTime.Now; LastMsg = fail > 0 ? "retry" : rej > 0 ? "rejected" : "ok";
                    Telemetry.Send("rr_up", new Dictionary<string, object> { { "n", up }, { "fail", fail }, { "bad", rej } });
                }
            }
        }

        /// <summary>离线导出：传入一份 ObvoRia.lua 路径，返回这份存档会发出的请求</summary>
        public static string Dump(string svPath, string region)
        {
            // Reads without the shared-access options, defaults the region to CN, and skips Tick's
            // size limit and hash checks.
            var chars = Build(File.ReadAllText(svPath, Encoding.UTF8), string.IsNullOrEmpty(region) ? "CN" : region);
            var ser = new JavaScriptSerializer();
            var sb = new StringBuilder();
            // One line per body: method, path, JSON and its SHA-1 as Tick would compute it.
            foreach (var b in chars) sb.Append("POST ").Append(Path_).Append(' ').Append(ser.Serialize(b)).Append("  sha1=").Append(Hash(b)).Append('\n');
            return sb.ToString();
        }
    }
}
