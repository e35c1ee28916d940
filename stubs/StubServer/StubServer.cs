// Stand-in for the maker's web server (not the real one): serves stubs/site/ on 127.0.0.1 with the routes the
// program calls, computes the delta manifests and 3p metadata from the packages it serves, stores uploads in its
// data folder, and stands in for the sign-in and billing services (orders stay unpaid unless a test calls MarkPaid).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalvoVel.Stubs
{
    public class StubServer : IDisposable
    {
        public readonly string Site, Data, Url;
        public readonly List<string> Requests = new List<string>();
        public readonly Dictionary<string, string> Logins = new Dictionary<string, string>();   // code → "" 等待 / 会话
        public readonly HashSet<string> Sessions = new HashSet<string>();
        public readonly Dictionary<string, Dictionary<string, object>> Orders = new Dictionary<string, Dictionary<string, object>>();
        readonly HttpListener _http = new HttpListener();
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object _lock = new object();
        Dictionary<string, object> _guild;
        int _seq;

        public StubServer(string site, string data, int port)
        {
            Site = Path.GetFullPath(site); Data = Path.GetFullPath(data);
            Directory.CreateDirectory(Data);
            Url = "http://127.0.0.1:" + port;
            _http.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            _http.Start();
            new Thread(() => { while (_http.IsListening) { try { var c = _http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } catch { } } }) { IsBackground = true }.Start();
        }

        public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }

        /// <summary>只有测试自己调：把订单标成已付。HTTP 上没有这条路。</summary>
        public void MarkPaid(string order) { lock (_lock) Orders[order]["status"] = "paid"; }

        /// <summary>只有测试自己调：公会里新开一个活动（替身没有建活动的页面）。</summary>
        public void AddGuildEvent(string id, string title)
        {
            lock (_lock)
            {
                var sync = (Dictionary<string, object>)GuildState()["sync"];
                sync["events"] = Arr(sync, "events").Concat(new object[] { new Dictionary<string, object> {
                    { "id", id }, { "title", title }, { "start", DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() }, { "size", 20 }, { "by", new object[0] } } }).ToArray();
            }
        }

        Dictionary<string, object> GuildState()
        {
            return _guild ?? (_guild = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Site, "api", "wow", "guild", "state.json"))));
        }

        public static void Main(string[] args)
        {
            int port = 8765;
            int i = Array.IndexOf(args, "--port"); if (i >= 0 && i + 1 < args.Length) port = int.Parse(args[i + 1]);
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string site = Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "site"));
            using (var s = new StubServer(site, Path.Combine(Path.GetTempPath(), "stubserver-data"), port))
            {
                s.Start();
                Console.WriteLine("stand-in server on " + s.Url + " serving " + site);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve(HttpListenerContext c)
        {
            var q = c.Request; string path = q.Url.AbsolutePath; string method = q.HttpMethod;
            // Mono's listener drops an idle kept-alive connection after 15 s, which races a client reusing it.
            c.Response.KeepAlive = false;
            string body = "";
            try
            {
                if (q.HasEntityBody) using (var r = new StreamReader(q.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                lock (_lock) Requests.Add(method + " " + q.Url.PathAndQuery);
                if (!Route(c, method, path, body)) { Console.WriteLine("404 " + method + " " + q.Url.PathAndQuery); Send(c, 404, "{}"); }
            }
            catch (Exception e) { Console.WriteLine("500 " + path + ": " + e.Message); try { Send(c, 500, "{}"); } catch { } }
        }

        bool Route(HttpListenerContext c, string method, string path, string body)
        {
            var req = new Dictionary<string, object>();
            try { if (body.StartsWith("{")) req = _json.Deserialize<Dictionary<string, object>>(body); } catch { }   // Mono 的解析器不收空字符串键
            string sess = c.Request.Headers["X-GI-Session"] ?? "";
            bool signed; lock (_lock) signed = Sessions.Contains(sess);
            if (path.StartsWith("/wow/dl/3p/"))
            {
                string slug = path.Substring(11), meta = "/meta";
                bool isMeta = slug.EndsWith(meta); if (isMeta) slug = slug.Substring(0, slug.Length - meta.Length);
                string f = Path.Combine(Site, "wow", "dl", "3p", slug + ".zip");
                if (!File.Exists(f)) return false;
                if (isMeta) { Json(c, 200, new Dictionary<string, object> { { "version", TocVersion(f) }, { "sha256", Sha256(File.ReadAllBytes(f)) } }); return true; }
                c.Response.Headers["X-GI-Sha256"] = Sha256(File.ReadAllBytes(f));
                return StaticFile(c, f);
            }
            if (path.StartsWith("/wow/dl/") && (path.EndsWith("/manifest") || path.EndsWith("/files")))
            {
                string f = Path.Combine(Site, path.Substring(1, path.LastIndexOf('/') - 1));
                if (!File.Exists(f)) return false;
                using (var z = ZipFile.OpenRead(f))
                {
                    if (path.EndsWith("/manifest"))
                    {
                        var files = new Dictionary<string, object>();
                        foreach (var e in z.Entries.Where(e => !e.FullName.EndsWith("/"))) files[e.FullName] = new object[] { e.Length, Sha1(Read(e)) };
                        Json(c, 200, new Dictionary<string, object> { { "files", files } });
                        return true;
                    }
                    var want = new HashSet<string>(Arr(req, "p").Select(Convert.ToString));
                    var ms = new MemoryStream();
                    using (var o = new ZipArchive(ms, ZipArchiveMode.Create, true))
                        foreach (var e in z.Entries.Where(e => want.Contains(e.FullName)))
                            using (var w = o.CreateEntry(e.FullName).Open()) { var b = Read(e); w.Write(b, 0, b.Length); }
                    Bytes(c, 200, ms.ToArray(), "application/zip");
                    return true;
                }
            }
            switch (path)
            {
                case "/api/wow/updater/telemetry": Store("telemetry", req, body); Json(c, 200, new Dictionary<string, object>()); return true;
                case "/api/wow/retail/rolled": case "/api/wow/titan/gprice": case "/api/wow/titan/obs": case "/api/wow/forever/obs":
                    {
                        int n = Store(path.Substring(9).Replace('/', '_'), req, body);
                        Json(c, 200, new Dictionary<string, object> { { "n", n } }); return true;
                    }
                case "/api/wow/me/qr-login": case "/api/wow/me/device-login":
                    {
                        string code; lock (_lock) { code = "LC" + (++_seq); Logins[code] = ""; }
                        var r = new Dictionary<string, object> { { "code", code } };
                        if (path.EndsWith("qr-login")) r["img"] = "data:image/png;base64," + Convert.ToBase64String(Png(code));
                        else r["url"] = "https://127.0.0.1/device?c=" + code;
                        Json(c, 200, r); return true;
                    }
                case "/api/wow/pay/qr.png": Bytes(c, 200, Png(c.Request.QueryString["u"] ?? ""), "image/png"); return true;
                case "/api/wow/pay/native": Json(c, 200, NewOrder("tip", req)); return true;
                case "/api/wow/mdt/unlock": case "/api/wow/guild/feature/order":
                    if (!signed) { Json(c, 401, new Dictionary<string, object>()); return true; }
                    {
                        var o = NewOrder(path.Contains("mdt") ? "mdt" : "feature", req);
                        if (Convert.ToString(Get(req, "channel")) == "kofi")
                        {
                            o["url"] = "https://ko-fi.com/s/" + o["order"];
                            o["code"] = "KF-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                        }
                        Json(c, 200, o); return true;
                    }
            }
            if (path.StartsWith("/stub/login/") && method == "POST")
            {
                string code = path.Substring(12);
                lock (_lock) { if (!Logins.ContainsKey(code)) return false; string s = "S" + Guid.NewGuid().ToString("N"); Logins[code] = s; Sessions.Add(s); }
                Json(c, 200, new Dictionary<string, object>()); return true;
            }
            if (path.StartsWith("/api/wow/me/qr-login/"))
            {
                string code = path.Substring(21), s;
                lock (_lock) if (!Logins.TryGetValue(code, out s)) return false;
                Json(c, 200, s == "" ? new Dictionary<string, object> { { "status", "pending" } } : new Dictionary<string, object> { { "status", "done" }, { "sess", s } });
                return true;
            }
            if (path.StartsWith("/api/wow/pay/status/") || path.StartsWith("/api/wow/guild/feature/order/"))
            {
                Dictionary<string, object> o;
                lock (_lock) if (!Orders.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out o)) return false;
                var r = new Dictionary<string, object>(o);
                if (path.Contains("/feature/") && (string)o["status"] == "paid")
                { r["status"] = "queued"; r["queuePos"] = 1; r["start"] = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ"); r["end"] = DateTime.UtcNow.AddDays(8).ToString("yyyy-MM-ddTHH:mm:ssZ"); }
                Json(c, 200, r); return true;
            }
            if (path.StartsWith("/api/wow/guild/") && !path.StartsWith("/api/wow/guild/feature/")) return GuildRoute(c, path, req, body, sess, signed);
            if (path == "/api/wow/cheese")   // 逃课列表：游戏日（北京时间早 7 点换日）按今天算
            { Send(c, 200, File.ReadAllText(Path.Combine(Site, "api", "wow", "cheese.json")).Replace("\"gameDay\": \"today\"", "\"gameDay\": \"" + DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd") + "\"")); return true; }
            if (path.StartsWith("/api/")) return JsonDoc(c, path);
            return StaticFile(c, Path.Combine(Site, path.TrimStart('/')));
        }

        // 公会：状态从 site/api/wow/guild/state.json 起步，报名和上行会改它
        bool GuildRoute(HttpListenerContext c, string path, Dictionary<string, object> req, string body, string sess, bool signed)
        {
            if (!signed) { Json(c, 401, new Dictionary<string, object>()); return true; }
            lock (_lock)
            {
                var g = GuildState();
                switch (path)
                {
                    case "/api/wow/guild/sync":
                        {
                            var sync = new Dictionary<string, object>((Dictionary<string, object>)g["sync"]);
                            foreach (var k in new[] { "events", "reqs" })
                                sync[k] = Arr(sync, k).Cast<Dictionary<string, object>>().Select(e =>
                                {
                                    var x = new Dictionary<string, object>(e);
                                    var by = Arr(e, "by").Select(Convert.ToString).ToList();
                                    x.Remove("by"); x["yes"] = by.Count; x["my"] = by.Contains(sess) ? "yes" : "";
                                    return x;
                                }).ToArray();
                            Json(c, 200, new Dictionary<string, object> { { "gid", g["gid"] }, { "game", c.Request.QueryString["game"] ?? "retail" }, { "sync", sync } });
                            return true;
                        }
                    case "/api/wow/guild/loot": Json(c, 200, new Dictionary<string, object> { { "members", g["loot"] } }); return true;
                    case "/api/wow/guild/presence": Store("guild_presence", req, body); Json(c, 200, new Dictionary<string, object>()); return true;
                    case "/api/wow/guild/respond":
                        {
                            var list = Arr((Dictionary<string, object>)g["sync"], Convert.ToString(Get(req, "kind")) == "event" ? "events" : "reqs").Cast<Dictionary<string, object>>();
                            var item = list.FirstOrDefault(e => Convert.ToString(e["id"]) == Convert.ToString(Get(req, "id")));
                            if (item == null) { Json(c, 404, new Dictionary<string, object>()); return true; }
                            var by = Arr(item, "by").ToList(); if (!by.Contains(sess)) by.Add(sess); item["by"] = by.ToArray();
                            Json(c, 200, new Dictionary<string, object>()); return true;
                        }
                    case "/api/wow/guild/up":
                        {
                            int n = Store("guild_up", req, body);
                            var data = Get(req, "data") as Dictionary<string, object>;
                            var rmap = Get((Dictionary<string, object>)g["sync"], "rmap") as Dictionary<string, object>;
                            if (data != null && data.ContainsKey("rosterSnaps") && rmap != null) rmap["rosterAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            Json(c, 200, new Dictionary<string, object> { { "n", n } }); return true;
                        }
                }
            }
            return false;
        }

        Dictionary<string, object> NewOrder(string kind, Dictionary<string, object> req)
        {
            lock (_lock)
            {
                string id = "O" + (++_seq) + kind;
                Orders[id] = new Dictionary<string, object> { { "status", "pending" }, { "kind", kind }, { "req", req } };
                return new Dictionary<string, object> { { "order", id }, { "code_url", "weixin://wxpay/stub/" + id }, { "amount", Get(req, "amount") ?? 19.9 } };
            }
        }

        // 上传按种类追加存到数据目录，回答存下的记录数（data 里的条目数，没有 data 就算 1 条）
        int Store(string kind, Dictionary<string, object> req, string raw)
        {
            var data = Get(req, "data") as Dictionary<string, object>;
            int n = data != null ? data.Count : 1;
            lock (_lock) File.AppendAllText(Path.Combine(Data, kind + ".jsonl"), raw.Replace("\n", " ") + "\n");
            return n;
        }

        // GET 的数据接口：site 下同名 .json；带 game / realm / lang / limit 的先找 名字.值.json
        bool JsonDoc(HttpListenerContext c, string path)
        {
            string b = Path.Combine(Site, path.TrimStart('/'));
            var qs = c.Request.QueryString;
            foreach (var k in new[] { "limit", "game", "realm", "lang" })
                if (qs[k] != null && File.Exists(b + "." + qs[k] + ".json")) return StaticFile(c, b + "." + qs[k] + ".json");
            return File.Exists(b + ".json") && StaticFile(c, b + ".json");
        }

        bool StaticFile(HttpListenerContext c, string f)
        {
            if (!File.Exists(f) || !Path.GetFullPath(f).StartsWith(Site)) return false;
            byte[] all = File.ReadAllBytes(f);
            string etag = "\"" + Sha256(all).Substring(0, 16) + "\"";
            c.Response.Headers["ETag"] = etag;
            if (c.Request.Headers["If-None-Match"] == etag) { c.Response.StatusCode = 304; c.Response.Close(); return true; }
            string type = f.EndsWith(".json") ? "application/json" : "application/octet-stream";
            string range = c.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                long from = long.Parse(range.Substring(6).Split('-')[0]);
                if (from >= all.Length) { c.Response.StatusCode = 416; c.Response.Close(); return true; }
                c.Response.Headers["Content-Range"] = "bytes " + from + "-" + (all.Length - 1) + "/" + all.Length;
                Bytes(c, 206, all.Skip((int)from).ToArray(), type);
                return true;
            }
            Bytes(c, 200, all, type);
            return true;
        }

        void Json(HttpListenerContext c, int st, object o) { Bytes(c, st, Encoding.UTF8.GetBytes(_json.Serialize(o)), "application/json"); }
        void Send(HttpListenerContext c, int st, string s) { Bytes(c, st, Encoding.UTF8.GetBytes(s), "application/json"); }
        static void Bytes(HttpListenerContext c, int st, byte[] b, string type)
        {
            c.Response.StatusCode = st; c.Response.ContentType = type; c.Response.ContentLength64 = b.Length;
            if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        static object Get(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) ? o : null; }
        static IEnumerable<object> Arr(Dictionary<string, object> d, string k)
        {
            var o = Get(d, k);
            return o is object[] ? (object[])o : o is System.Collections.ArrayList ? ((System.Collections.ArrayList)o).Cast<object>() : new object[0];
        }
        static byte[] Read(ZipArchiveEntry e) { using (var s = e.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }
        static string TocVersion(string zip)
        {
            using (var z = ZipFile.OpenRead(zip))
                foreach (var e in z.Entries.Where(e => e.FullName.EndsWith(".toc")))
                    foreach (var ln in Encoding.UTF8.GetString(Read(e)).Split('\n'))
                        if (ln.StartsWith("## Version:")) return ln.Substring(11).Trim();
            return "";
        }
        static string Sha256(byte[] b) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(b)); }
        static string Sha1(byte[] b) { using (var h = SHA1.Create()) return Hex(h.ComputeHash(b)); }
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        // 扫码图的替身：白底上写着码，不是真二维码
        static byte[] Png(string text)
        {
            using (var bmp = new Bitmap(240, 240))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawRectangle(Pens.Black, 8, 8, 223, 223);
                g.DrawString(text, SystemFonts.DefaultFont, Brushes.Black, new RectangleF(16, 100, 208, 60));
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
