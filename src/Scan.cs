/*
 * Pulls JSON from the site hosts in AppInfo.Hosts order, moving to the next host when one fails,
 * and parses replies into Dictionary<string, object> read through the CommunityData helpers. The
 * feeds covered are the community feed (with forever guilds merged in), the brand slogan, and the
 * daily cheese list, which has a disk cache. RouteApi sends route API calls with identity and
 * session headers, and Pay creates native orders, fetches their QR image and polls their status
 * against a host the caller passes in. Wtf lists local character folders newest first, and
 * ForeverManifest validates the forever block of a manifest root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalvoVel
{
    /// <summary>
    /// Community feed loader; Fetch is the entry point and FillForeverGuilds reshapes the parsed
    /// root in place before it is returned.
    /// </summary>
    public static class CommunityFeed
    {
        // When the community reply carries no `forever` guild count, fetch that
        // bucket from the same host and merge it into the guilds section.
        private static void FillForeverGuilds(string host, Dictionary<string, object> root)
        {
            // Without a guilds dictionary there is nothing to merge into, so the root is left as
            // it came.
            Dictionary<string, object> g = CommunityData.Obj(root, "guilds") as Dictionary<string, object>;
            if (g == null) return;

            object reply = CommunityData.Obj(g, "counts");
            // A positive forever count means the server already included those guilds, so the
            // extra request is skipped; a missing counts object or a zero count triggers it.
            if (reply != null && CommunityData.N(reply, "forever") > 0) return;

            string raw;
            // limit=2 lists only two forever guilds, and the ticks value makes every URL unique so
            // no cached reply is reused.
            using (WebClient wc = Feed.Client())
                raw = wc.DownloadString(host + "/api/wow/forever/guilds?game=forever&limit=2&t="
                    + DateTime.UtcNow.Ticks);

            Dictionary<string, object> fg = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(raw);

            // The count comes from the reply's total field, not from the listed guilds, so a total
            // of 37 yields forever = 37 while only two items are appended.
            int foreverGuilds = (int)CommunityData.N(fg, "total");
            // Forever entries are appended after the existing items, and the combined list is
            // written back as an array at the end.
            List<Dictionary<string, object>> items = CommunityData.Arr(g, "items");
            foreach (Dictionary<string, object> x in CommunityData.Arr(fg, "guilds"))
            {
                // The subtitle joins realm and faction with " · " only when both are non-empty, so
                // realm "A" with no faction gives just "A".
                string rr = CommunityData.S(x, "realm");
                string ff = CommunityData.S(x, "faction");
                items.Add(new Dictionary<string, object> {
                    { "t", "〈" + CommunityData.S(x, "name") + "〉" },
                    { "s", rr + (rr != "" && ff != "" ? " · " : "") + ff },
                    { "tag", CommunityData.S(x, "goal") },
                    { "game", "forever" },
                    { "u", "/wow/guilds/" + CommunityData.S(x, "id") },
                });
            }

            // An existing counts dictionary is reused, which keeps any other keys it holds.
            var c = reply as Dictionary<string, object> ?? new Dictionary<string, object>();
            // Without a counts object, retail is counted from items whose game is empty or
            // "retail"; the appended forever items carry game "forever" and are not counted. For
            // example, five old items with one tagged "classic" give retail = 4.
            int retail = reply != null ? (int)CommunityData.N(reply, "retail")
                : items.Count(x =>
                    { string gg = CommunityData.S(x, "game"); return gg == "" || gg == "retail"; });
            c["retail"] = retail;
            c["forever"] = foreverGuilds;
            g["counts"] = c;
            // Total and badge both use retail plus forever, so 4 + 37 gives total 41 and the badge
            // "41 条".
            g["total"] = retail + foreverGuilds;
            g["badge"] = (retail + foreverGuilds) + " 条";
            g["items"] = items.ToArray();
        }

        /// <summary>
        /// The first host whose community reply downloads and parses wins, and a failure in the
        /// forever merge is only logged. When every host fails, a plain Exception carrying the last
        /// error message is thrown, or "no host" when the list is empty.
        /// </summary>
        public static CommunityData Fetch()
        {
            Exception last = null;
            foreach (string host in AppInfo.Hosts)
            {
                try
                {
                    string raw;
                    using (WebClient wc = Feed.Client())
                        raw = wc.DownloadString(host + "/api/wow/updater/community?lang=" + L.Code
                            + "&t=" + DateTime.UtcNow.Ticks);
                    Dictionary<string, object> root = new System.Web.Script.Serialization.JavaScriptSerializer
                        { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(raw);

                    // One more read against the same host. Never fatal.
                    try { FillForeverGuilds(host, root); }
                    catch (Exception ex) { Log.Write("补取无限服公会失败 " + host + ": " + ex.Message); }

                    // Host records which host answered, next to the parsed and merged root.
                    return new CommunityData { Raw = root, Host = host };
                }
                catch (Exception ex) { last = ex; Log.Write("取社区数据失败 " + host + ": " + ex.Message); }
            }
            throw new Exception(last != null ? last.Message : "no host");
        }
    }

    /// <summary>
    /// The slogan line on the updater page. The two constants below are the
    /// fallback when no host answers; otherwise the line comes from the site.
    /// </summary>
    public static class BrandStats
    {
        public const string FallbackZh = "ObvoRia · 插件累计下载 24 万+ 次，每天 1000+ 魔兽玩家在用";
        public const string FallbackEn = "ObvoRia · 240K+ CurseForge downloads, 1,000+ WoW players every day";
        /// <summary>
        /// Both stay null until a fetch supplies a non-empty value, and until then Slogan returns
        /// the fallback constants.
        /// </summary>
        private static string _zh, _en;

        public static string Slogan
        {
            // The language is picked at every read from L.En, so a slogan fetched later shows up
            // without any extra call.
            get { return L.En ? (_en ?? FallbackEn) : (_zh ?? FallbackZh); }
        }

        // 启动不能等它。fire-and-forget；取完再回调 done。
        private static int _state;  // 0 idle · 1 正在取 · 2 取过了

        /// <summary>
        /// CompareExchange moves the state from 0 to 1 only for the first caller. Every later call
        /// returns at once without invoking done, including after the fetch ends, because the state
        /// never goes back to 0.
        /// </summary>
        public static void EnsureAsync(Action done)
        {
            if (Interlocked.CompareExchange(ref _state, 1, 0) != 0) return;
            // The fetch runs on a thread-pool thread, so done is also invoked there and not on the
            // caller's thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                foreach (string host in AppInfo.Hosts)
                {
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(host + "/static/data/brand_stats.json?t=" + DateTime.UtcNow.Ticks);
                        // Connect and read each time out after 5 seconds, so a silent host cannot
                        // hold the loop for long.
                        req.Timeout = 5000; req.ReadWriteTimeout = 5000;
                        req.UserAgent = "DalvoVel/" + AppInfo.Version;
                        string raw;
                        using (var resp = req.GetResponse())
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                            raw = sr.ReadToEnd();
                        var j = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
                        string dl  = CommunityData.S(j, "dl").Trim();
                        string dau = CommunityData.S(j, "dau").Trim();
                        string zh = CommunityData.S(j, "slogan").Trim();
                        string en = CommunityData.S(j, "slogan_en").Trim();
                        // slogan 没给就拿两个数字自己拼，和 Fallback 同一个句式。
                        if (zh == "" && dl != "" && dau != "")
                            zh = "ObvoRia · 插件累计下载 " + dl + " 次，每天 " + dau + " 魔兽玩家在用";
                        // Only non-empty values overwrite the cached fields, so a reply with empty
                        // fields leaves the fallback in effect.
                        if (zh != "") _zh = zh;
                        if (en != "") _en = en;
                    }
                    catch (Exception ex) { Log.Write("取品牌标语失败 " + host + ": " + ex.Message); continue; }
                    // Reached only when a host parsed without an exception, so the loop stops
                    // there even if that host gave no usable slogan.
                    break;
                }
                // The state is set to 2 whether or not any host answered, so no later retry
                // happens.
                _state = 2;
                // Exceptions thrown by done are swallowed, so a faulty callback cannot bring down
                // the pool thread.
                try { if (done != null) done(); } catch { }
            });
        }
    }

    // ------------------------------------------------------------------
    // Every wtf/Account/<ACCOUNT>/<Realm>/<Char>/ folder, newest first.
    // ------------------------------------------------------------------
    public static class Wtf
    {
        // No retail WoW on this machine is a valid answer, not an error:
        // it yields an empty list.
        public static List<string[]> AllChars(string root)
        {
            // Each hit pairs the character folder's last write time with {character, realm}.
            var hits = new List<KeyValuePair<DateTime, string[]>>();
            try
            {
                if (string.IsNullOrEmpty(root)) return new List<string[]>();
                // Account folders live under root/_retail_/WTF/Account, and any IO error during
                // the scan stops it while keeping the hits collected so far.
                string acct = Path.Combine(root, "_retail_", "WTF", "Account");
                if (!Directory.Exists(acct)) return new List<string[]>();
                foreach (string accDir in Directory.GetDirectories(acct))
                    foreach (string realmDir in Directory.GetDirectories(accDir))
                    {
                        string realm = Path.GetFileName(realmDir);
                        // SavedVariables sits beside the realm folders but is not a realm, so its
                        // subfolders are not characters.
                        if (realm == "SavedVariables") continue;
                        foreach (string charDir in Directory.GetDirectories(realmDir))
                            hits.Add(new KeyValuePair<DateTime, string[]>(
                                Directory.GetLastWriteTime(charDir),
                                new string[] { Path.GetFileName(charDir), realm }));
                    }
            }
            catch { }
            // Comparing b to a sorts in descending order, so the newest folder comes first.
            hits.Sort(delegate(KeyValuePair<DateTime, string[]> a, KeyValuePair<DateTime, string[]> b)
                      { return b.Key.CompareTo(a.Key); });
            var outp = new List<string[]>();
            // Name and realm are joined with a newline and compared ignoring case, so the same
            // character under two accounts appears once. Because the list is already sorted, the
            // newest copy is the one kept, and the separator keeps "ab"+"c" distinct from
            // "a"+"bc".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in hits)
                if (seen.Add(h.Value[0] + "\n" + h.Value[1])) outp.Add(h.Value);
            return outp;
        }

        public static string[] RecentChar(string root)
        {
            var all = AllChars(root);
            // Returns {name, realm} of the most recently written character, or null when none was
            // found.
            return all.Count > 0 ? all[0] : null;
        }
    }

    // ---------- native charge (站内支付) ----------
    //
    // /pay/native creates the order, /pay/qr.png is a plain GET image and
    // /pay/status/:out_no is a plain GET JSON poll.
    public static class Pay
    {
        // Create the order. realm is cosmetic; message is the leaderboard note.
        public static Dictionary<string, object> Create(string host, string name, double amount,
                                                        string realm, string message)
        {
            // Null realm and message become empty strings, while region and src are fixed values.
            var req = new Dictionary<string, object> {
                { "name", name }, { "amount", amount },
                { "realm", realm ?? "" }, { "region", "CN" }, { "cls", "" },
                { "message", message ?? "" }, { "src", "updater" }
            };
            var http = (HttpWebRequest)WebRequest.Create(host + "/api/wow/pay/native");
            // JSON POST with a 20-second timeout; the body is written before GetResponse sends the
            // request.
            http.Method = "POST"; http.ContentType = "application/json";
            http.Timeout = 20000; http.UserAgent = "DalvoVel/" + AppInfo.Version;
            byte[] bytes = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(req));
            using (Stream s = http.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            // HttpWebRequest throws WebException for error status codes, so callers get an
            // exception instead of an error body.
            using (var resp = (HttpWebResponse)http.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }

        // Fetch the QR image for the given code_url from /pay/qr.png.
        public static System.Drawing.Image Qr(string host, string codeUrl)
        {
            using (WebClient wc = Feed.Client())
            {
                // code_url is escaped so it travels intact as a single query value.
                byte[] png = wc.DownloadData(host + "/api/wow/pay/qr.png?u="
                                              + Uri.EscapeDataString(codeUrl));
                // The returned Bitmap is independent of the stream, and the caller owns it and
                // should dispose it.
                using (var ms = new MemoryStream(png)) using (var im = System.Drawing.Image.FromStream(ms))
                    return new System.Drawing.Bitmap(im); // copy: ms disposes
            }
        }

        // Poll a native order. Returns the status string ("PAID"/"PAY_PENDING"/
        // "TRADE_SUCCESS"/...).
        public static string Status(string host, string order)
        {
            // ShortClient caps the poll at 10 seconds, and the result is the status field, which
            // is read from the parsed JSON.
            using (var client = new ShortClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "DalvoVel/" + AppInfo.Version;
                client.Encoding = Encoding.UTF8;
                string raw = client.DownloadString(host + "/api/wow/pay/status/" + order);
                var j = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
                return CommunityData.S(j, "status");
            }
        }

        // 10-second timeout.
        private class ShortClient : WebClient
        {
            /// <summary>
            /// Every request made through this client gets the shorter timeout before it is sent.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var r = base.GetWebRequest(address);
                if (r != null) r.Timeout = 10000;
                return r;
            }
        }
    }

    // 逃课队 · /api/wow/cheese 给的是当日清单。游戏日按北京时间 07:00 换日。
    public static class CheeseFeed
    {
        /// <summary>
        /// Uses UTC plus 8 hours, then moves back 7 hours, so the game day changes at 23:00 UTC. At
        /// 22:30 UTC it is 06:30 in Beijing, and minus 7 hours gives 23:30 the day before, so the
        /// result is still the previous date. At 23:00 UTC the result becomes the new Beijing date.
        /// </summary>
        public static string GameDay()
        {
            var u = DateTime.UtcNow;                 // 不用 DateTime.Now，能免受本机时区影响
            var bj = u.AddHours(8);
            var time = bj.AddHours(-7);              // 北京 07:00 换日
            return time.ToString("yyyy-MM-dd");
        }
        /// <summary>
        /// The cache file lives in AppInfo.DataDir and is overwritten by each successful fetch.
        /// </summary>
        private static string CachePath { get { return System.IO.Path.Combine(AppInfo.DataDir, "cheese.json"); } }

        public static Dictionary<string, object> Fetch()
        {
            foreach (string host in AppInfo.Hosts)
            {
                try
                {
                    string raw;
                    using (WebClient wc = Feed.Client())
                        raw = wc.DownloadString(host + "/api/wow/cheese?t=" + DateTime.UtcNow.Ticks);
                    var root = new System.Web.Script.Serialization.JavaScriptSerializer
                        { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(raw);
                    // The raw reply text is saved as received, and a failed write is ignored so
                    // the fresh data is still returned.
                    try { System.IO.File.WriteAllText(CachePath, raw, System.Text.Encoding.UTF8); } catch { }
                    return root;
                }
                catch (Exception ex) { Log.Write("取逃课失败 " + host + ": " + ex.Message); }
            }
            // Reached only when every host failed. The cache is used only if its gameDay equals
            // the current game day; otherwise, or on any read or parse error, the result is null.
            try
            {
                // 缓存只认当天的 gameDay。
                if (System.IO.File.Exists(CachePath))
                {
                    var cached = new System.Web.Script.Serialization.JavaScriptSerializer
                        { MaxJsonLength = 8 * 1024 * 1024 }
                        .Deserialize<Dictionary<string, object>>(
                            System.IO.File.ReadAllText(CachePath, System.Text.Encoding.UTF8));
                    if (CommunityData.S(cached, "gameDay") == GameDay()) return cached;
                }
            }
            catch { }
            return null;
        }
    }

    // ---------- 高手路线 v2 ----------
    // 调站点的 API，按 AppInfo.Hosts 顺序回落。
    public static class RouteApi
    {
        private static System.Web.Script.Serialization.JavaScriptSerializer Js()
        {
            // A new serializer is created per call, with a 16 MB limit where the other feeds use 8
            // MB.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        }

        public static string Uid(Config cfg)
        {
            // The id is created lazily as "upd" plus 24 hex characters from a GUID and saved at
            // once, so the same identity is sent on later runs.
            if (string.IsNullOrEmpty(cfg.Uid)) { cfg.Uid = "upd" + Guid.NewGuid().ToString("N").Substring(0, 24); cfg.Save(); }
            return cfg.Uid;
        }

        private static HttpWebRequest Req(string url, string method, Config cfg)
        {
            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = method; http.Timeout = 20000; http.ReadWriteTimeout = 20000;
            http.UserAgent = "DalvoVel/" + AppInfo.Version;
            // The identity header is always sent, while the session header is sent only when
            // cfg.Sess is set.
            http.Headers["X-GI-Identity"] = "web:" + Uid(cfg);
            if (!string.IsNullOrEmpty(cfg.Sess)) http.Headers["X-GI-Session"] = cfg.Sess;
            http.Headers["Accept-Language"] = L.En ? "en" : "zh-CN";
            return http;
        }

        // 返回 HTTP 状态码，失败 0；body 解析失败给 null（不抛，调用方按码分支）
        public static int Call(string method, string path, object body, Config cfg,
                               out Dictionary<string, object> json, out string host, out string setCookie)
        {
            // Hosts are tried in order, and the first status below 500 is returned. A 5xx moves on
            // to the next host, and so does a failure with no HTTP response, which is logged. When
            // no host gives a final answer, the last status seen is returned, or 0 if none
            // responded; json, host and setCookie then reflect the last host that did respond.
            json = null; host = ""; setCookie = ""; int last = 0;
            foreach (string h in AppInfo.Hosts)
            {
                try
                {
                    var http = Req(h + path, method, cfg);
                    // Only a non-null body is serialized and sent as JSON; otherwise no request
                    // body is written.
                    if (body != null)
                    {
                        http.ContentType = "application/json";
                        byte[] b = Encoding.UTF8.GetBytes(Js().Serialize(body));
                        using (var s = http.GetRequestStream()) s.Write(b, 0, b.Length);
                    }
                    HttpWebResponse resp;
                    // An HTTP error such as 404 arrives as a WebException carrying a response, and
                    // that response is read like a normal reply. Only failures without any
                    // response are rethrown to the outer catch.
                    try { resp = (HttpWebResponse)http.GetResponse(); }
                    catch (WebException wex) { resp = wex.Response as HttpWebResponse; if (resp == null) throw; }
                    using (resp)
                    {
                        host = h; last = (int)resp.StatusCode; setCookie = resp.Headers["Set-Cookie"] ?? "";
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            string raw = sr.ReadToEnd();
                            // A body that is not JSON leaves json null but keeps the status code,
                            // so callers can still branch on it.
                            try { json = Js().Deserialize<Dictionary<string, object>>(raw); } catch { json = null; }
                        }
                        if (last >= 500) continue;   // 5xx：换站重试，不算最终答案
                        return last;
                    }
                }
                catch (Exception ex) { Log.Write("高手路线请求失败 " + h + path + ": " + ex.Message); }
            }
            return last;
        }

        // 无需会话的公开接口
        public static Dictionary<string, object> Public(string path)
        {
            // No identity or session headers are sent here, only what Feed.Client sets.
            foreach (string h in AppInfo.Hosts)
            {
                try
                {
                    string raw;
                    using (WebClient wc = Feed.Client())
                        raw = wc.DownloadString(h + path + "?t=" + DateTime.UtcNow.Ticks / (600000000L)); // 1 分钟桶
                    return Js().Deserialize<Dictionary<string, object>>(raw);
                }
                catch (Exception ex) { Log.Write("取 " + path + " 失败 " + h + ": " + ex.Message); }
            }
            // Null means every host failed to download or parse.
            return null;
        }

        public static System.Drawing.Image DataImage(string dataUrl)
        {
            // Everything after the "base64," marker is decoded; a string without the marker gives
            // null, and invalid base64 makes Convert.FromBase64String throw FormatException.
            int i = dataUrl.IndexOf("base64,", StringComparison.Ordinal);
            if (i < 0) return null;
            byte[] png = Convert.FromBase64String(dataUrl.Substring(i + 7));
            using (var ms = new MemoryStream(png)) using (var im = System.Drawing.Image.FromStream(ms)) return new System.Drawing.Bitmap(im);
        }

        // class key → "鲜血 · 死亡骑士" 这种显示名。静态表，不依赖拿到的列表。
        public static string SpecName(string key)
        {
            string[] n;
            // The lookup is case-sensitive on the "CLASS/SPEC" key. A hit passes both a Chinese
            // "spec · class" string and an English "Spec Class" string to L.S, for example "火焰 ·
            // 法师" and "Fire Mage" for MAGE/FIRE. An unknown key is returned as given, and null
            // becomes "".
            if (SpecNames.TryGetValue(key ?? "", out n)) return L.S(n[0] + " · " + n[2], n[1] + " " + n[3]);
            return key ?? "";
        }
        public static string ClassName(string key)
        {
            string[] n;
            if (SpecNames.TryGetValue(key ?? "", out n)) return L.S(n[2], n[3]);
            // An unknown key falls back to the text before the first slash, so "FOO/BAR" gives
            // "FOO".
            return (key ?? "").Split('/')[0];
        }
        public static string SpecOnly(string key)
        {
            string[] n;
            if (SpecNames.TryGetValue(key ?? "", out n)) return L.S(n[0], n[1]);
            string[] parts = (key ?? "").Split('/');
            // An unknown key falls back to the text after the first slash, or to the key itself
            // when it has no slash, so a null key returns null here.
            return parts.Length > 1 ? parts[1] : key;
        }

        // "职业/专精" → {zh_spec, en_spec, zh_class, en_class}
        private static readonly Dictionary<string, string[]> SpecNames = new Dictionary<string, string[]>
        {
            {"DEATHKNIGHT/BLOOD",new[]{"鲜血","Blood","死亡骑士","Death Knight"}},{"DEATHKNIGHT/FROST",new[]{"冰霜","Frost","死亡骑士","Death Knight"}},{"DEATHKNIGHT/UNHOLY",new[]{"邪恶","Unholy","死亡骑士","Death Knight"}},
            {"DEMONHUNTER/HAVOC",new[]{"浩劫","Havoc","恶魔猎手","Demon Hunter"}},{"DEMONHUNTER/VENGEANCE",new[]{"复仇","Vengeance","恶魔猎手","Demon Hunter"}},{"DEMONHUNTER/DEVAURER",new[]{"噬灭","Devourer","恶魔猎手","Demon Hunter"}},{"DEMONHUNTER/DEVOURER",new[]{"噬灭","Devourer","恶魔猎手","Demon Hunter"}},
            {"DRUID/BALANCE",new[]{"平衡","Balance","德鲁伊","Druid"}},{"DRUID/FERAL",new[]{"野性","Feral","德鲁伊","Druid"}},{"DRUID/GUARDIAN",new[]{"守护","Guardian","德鲁伊","Druid"}},{"DRUID/RESTORATION",new[]{"恢复","Restoration","德鲁伊","Druid"}},
            {"EVOKER/DEVASTATION",new[]{"湮灭","Devastation","唤魔师","Evoker"}},{"EVOKER/PRESERVATION",new[]{"恩护","Preservation","唤魔师","Evoker"}},{"EVOKER/AUGMENTATION",new[]{"增辉","Augmentation","唤魔师","Evoker"}},
            {"HUNTER/BEASTMASTERY",new[]{"野兽控制","Beast Mastery","猎人","Hunter"}},{"HUNTER/MARKSMANSHIP",new[]{"射击","Marksmanship","猎人","Hunter"}},{"HUNTER/SURVIVAL",new[]{"生存","Survival","猎人","Hunter"}},
            {"MAGE/ARCANE",new[]{"奥术","Arcane","法师","Mage"}},{"MAGE/FIRE",new[]{"火焰","Fire","法师","Mage"}},{"MAGE/FROST",new[]{"冰霜","Frost","法师","Mage"}},
            {"MONK/BREWMASTER",new[]{"酒仙","Brewmaster","武僧","Monk"}},{"MONK/MISTWEAVER",new[]{"织雾","Mistweaver","武僧","Monk"}},{"MONK/WINDWALKER",new[]{"踏风","Windwalker","武僧","Monk"}},
            {"PALADIN/HOLY",new[]{"神圣","Holy","圣骑士","Paladin"}},{"PALADIN/PROTECTION",new[]{"防护","Protection","圣骑士","Paladin"}},{"PALADIN/RETRIBUTION",new[]{"惩戒","Retribution","圣骑士","Paladin"}},
            {"PRIEST/DISCIPLINE",new[]{"戒律","Discipline","牧师","Priest"}},{"PRIEST/HOLY",new[]{"神圣","Holy","牧师","Priest"}},{"PRIEST/SHADOW",new[]{"暗影","Shadow","牧师","Priest"}},
            {"ROGUE/ASSASSINATION",new[]{"奇袭","Assassination","潜行者","Rogue"}},{"ROGUE/OUTLAW",new[]{"狂徒","Outlaw","潜行者","Rogue"}},{"ROGUE/SUBTLETY",new[]{"敏锐","Subtlety","潜行者","Rogue"}},
            {"SHAMAN/ELEMENTAL",new[]{"元素","Elemental","萨满祭司","Shaman"}},{"SHAMAN/ENHANCEMENT",new[]{"增强","Enhancement","萨满祭司","Shaman"}},{"SHAMAN/RESTORATION",new[]{"恢复","Restoration","萨满祭司","Shaman"}},
            {"WARLOCK/AFFLICTION",new[]{"痛苦","Affliction","术士","Warlock"}},{"WARLOCK/DEMONOLOGY",new[]{"恶魔学识","Demonology","术士","Warlock"}},{"WARLOCK/DESTRUCTION",new[]{"毁灭","Destruction","术士","Warlock"}},
            {"WARRIOR/ARMS",new[]{"武器","Arms","战士","Warrior"}},{"WARRIOR/FURY",new[]{"狂怒","Fury","战士","Warrior"}},{"WARRIOR/PROTECTION",new[]{"防护","Protection","战士","Warrior"}},
        };
    }

    // 「无限版」清单：来自 forever_v2（或 forever）那一块，有自己的版本号和下载地址。
    public class ForeverManifest
    {
        /// <summary>
        /// Defaults are empty rather than null, so missing keys leave usable empty values.
        /// </summary>
        public string Version = "", Download = "", Sha256 = "";
        public List<string> Dirs = new List<string>(), Products = new List<string>(), Retire = new List<string>();
        public List<string> UploadOff = new List<string>();
        public bool Scan = false;

        private static List<string> Strs(Dictionary<string, object> d, string k)
        {
            var o = new List<string>();
            // A missing or null key gives an empty list. Each element is converted to a string and
            // trimmed, and empty results are dropped.
            object v;  if (!d.TryGetValue(k, out v) || v == null) return o;
            foreach (object x in Json.AsArray(v)) { string s = Convert.ToString(x).Trim(); if (s.Length > 0) o.Add(s); }
            return o;
        }

        // 没有那块 / 没开 / 字段不全 → null。
        public static ForeverManifest Parse(Dictionary<string, object> root)
        {
            if (root == null) return null;
            object raw;
            // forever is read only when forever_v2 is absent. If forever_v2 exists but is not an
            // object, the result is null without trying forever.
            if (!root.TryGetValue("forever_v2", out raw) && !root.TryGetValue("forever", out raw)) return null;
            var f = raw as Dictionary<string, object>;  if (f == null) return null;
            // enabled must be a real JSON boolean true; a string "true" or the number 1 is
            // rejected.
            object en;  if (!f.TryGetValue("enabled", out en) || !(en is bool) || !(bool)en) return null;
            var m = new ForeverManifest();
            object x;
            if (f.TryGetValue("version",  out x)) m.Version  = Convert.ToString(x);
            if (f.TryGetValue("download", out x)) m.Download = Convert.ToString(x);
            // The hash is trimmed and lowercased so a later comparison does not depend on case.
            if (f.TryGetValue("sha256",   out x)) m.Sha256   = (Convert.ToString(x) ?? "").Trim().ToLowerInvariant();
            if (f.TryGetValue("scan",     out x) && x is bool) m.Scan = (bool)x;
            m.Dirs     = Strs(f, "dirs");
            m.Products = Strs(f, "products");
            m.Retire   = Strs(f, "retire");
            // upload_off entries are lowercased, so matching against them has to use lowercase
            // too.
            m.UploadOff = Strs(f, "upload_off").Select(s => s.ToLowerInvariant()).ToList();
            // The download must be a site-relative path ending in a ObvoRia_Forever or
            // ObvoRia-Forever zip with a 1 to 32 character tag, which rules out full URLs and
            // other file names.
            if (m.Version == "" || !Regex.IsMatch(m.Download, @"^/[\w./\-]*/ObvoRia[_\-]Forever-[\w.\-]{1,32}\.zip$")) {
                // An empty version, an absolute URL (the pattern needs a leading slash) or a tag
                // longer than 32 characters all reject the whole manifest.
                Log.Write("无限版清单不完整，忽略");  return null;
            }
            if (m.Dirs.Count == 0 && m.Products.Count == 0) {
                // At least one of dirs or products must be present, or there is nothing to
                // install.
                Log.Write("无限版清单没给 dirs / products，忽略");  return null;
            }
            // Retire is limited to ObvoRia or ObvoRia_ plus word characters, and never
            // names a Forever folder, so the manifest cannot retire the folders it installs.
            m.Retire = m.Retire.Where(s => Regex.IsMatch(s, @"^ObvoRia(_\w+)?$") && !s.StartsWith("ObvoRia_Forever")).ToList();
            // Invalid retire names are dropped one by one without rejecting the manifest; for
            // example, an entry with a slash is removed while the rest are kept.
            return m;
        }
    }
}
