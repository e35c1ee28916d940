/*
 * Fetches per-spec HUD progress from the feed and writes it as HudGoals.lua into the retail
 * rotation addon, or into the layout addon if the rotation addon is absent. Sync checks the target
 * folder and the dev flag, then throttles non-manual calls through one static timestamp. After
 * that it fetches, renders with ToLua and writes through a temp file. It skips the disk when only
 * the updated line differs. ToLua returns null when there are no specs, so no empty file is ever
 * created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoVel
{
    // 决策 HUD 进度：拉 feed 的 /api/wow/hud/goals，写进行专插件 HudGoals.lua。
    // 插件没法自己联网，进度只能插件启动时读文件——每次客户端启动由更新器刷一次。
    // 没有专精数据就跳过不写（开发档同理），绝不建个空文件。
    public static class HudGoals
    {
        public const string Api = "/api/wow/hud/goals";
        const string FileName = "HudGoals.lua";
        const long MinGapMs = 600000;

        /// <summary>
        /// One timestamp covers the whole class. It is set before fetching, so a failed fetch still
        /// waits out the ten-minute gap.
        /// </summary>
        static DateTime _last = DateTime.MinValue;

        // 启动时同步。任何失败只记日志。
        public static void Sync(string root, bool manual)
        {
            try
            {
                if (string.IsNullOrEmpty(root)) return;
                string client = Path.Combine(root, "_retail_");
                string dir = Target(client);
                // Null means neither addon folder exists, so there is nowhere to write.
                if (dir == null) return;
                if (DevData.NoData(client)) return;      // 开发档：不写真档产物
                if (!manual && (DateTime.Now - _last).TotalMilliseconds < MinGapMs) return;
                _last = DateTime.Now;

                Dictionary<string, object> d = Fetch();
                if (d == null) return;
                string lua = ToLua(d);
                if (lua == null) return;

                string path = Path.Combine(dir, FileName);
                // The updated line is ignored here, so unchanged progress leaves the file
                // untouched.
                if (File.Exists(path) && Body(File.ReadAllText(path, Encoding.UTF8)) == Body(lua)) return;   // 没变不碰盘

                string tmp = path + ".gi_tmp";
                File.WriteAllText(tmp, lua, new UTF8Encoding(false));
                // Replace needs an existing destination, so a first write moves the temp file into
                // place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                Log.Write("决策 HUD 进度已写入 HudGoals.lua");
            }
            catch (Exception e) { Log.Write("决策 HUD 进度同步失败: " + e.Message); }
        }

        // 装在了哪个包（先旋转包、回退排版器那份；都没有 → null）
        public static string Target(string client)
        {
            string addons = Path.Combine(client, "Interface", "AddOns");
            string rot = Path.Combine(addons, "ObvoRia_Rotation");
            // The rotation addon wins when both are installed, and only that one folder receives
            // the file.
            if (Directory.Exists(rot)) return rot;
            string lay = Path.Combine(addons, "ObvoRia_Layout");
            return Directory.Exists(lay) ? lay : null;
        }

        // 拉数据：按 AppInfo.Hosts 顺序逐个尝试
        static Dictionary<string, object> Fetch()
        {
            foreach (string host in AppInfo.Hosts)
            {
                try
                {
                    using (WebClient wc = Feed.Client())
                    {
                        string json = wc.DownloadString(host + Api);
                        var ser = new JavaScriptSerializer { MaxJsonLength = 2097152 };
                        var d = ser.Deserialize<Dictionary<string, object>>(json);
                        // Only a JSON object with a specs key is accepted. ToLua relies on that
                        // key being present.
                        if (d != null && d.ContainsKey("specs")) return d;
                    }
                }
                catch (Exception e) { Log.Write("决策 HUD 进度拉取失败 " + host + ": " + e.Message); }
            }
            return null;
        }

        // 文件去掉「updated」那行后的内容：进度没变就别改文件
        static string Body(string lua)
        {
            var lines = lua.Replace("\r", "").Split('\n');
            return string.Join("\n", lines.Where(l => !l.TrimStart().StartsWith("updated")).ToArray());
        }

        /// <summary>
        /// Unlike the board's quoting, nothing is truncated and only CR and LF become spaces. Quote
        /// and backslash are escaped.
        /// </summary>
        static string Q(object o)
        {   // Lua 字符串转义
            string s = Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c == '\n' || c == '\r') b.Append(' ');
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Null converts to 0, and any failed conversion also gives 0.
        /// </summary>
        static int Int(object o)
        { try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); } catch { return 0; } }

        // 拼出 GI_HUD_GOALS 文件：只取每个专精下的 mplus / raid
        public static string ToLua(Dictionary<string, object> d)
        {
            // The indexer throws if specs is absent. Fetch only returns dictionaries that contain
            // it, and Sync's catch logs anything else.
            var specs = d["specs"] as Dictionary<string, object>;
            if (specs == null || specs.Count == 0) return null;     // 没有就不写，绝不建空文件

            var sb = new StringBuilder();
            sb.Append("-- ObvoRia 更新器写入（决策 HUD 各专精开发进度），别手改；下次登录 / 重载生效\n");
            sb.Append("GI_HUD_GOALS = {\n");
            // A missing updated value leaves upd null, which Q writes as "".
            object upd; d.TryGetValue("updated", out upd);
            sb.Append("  updated = ").Append(Q(upd)).Append(",\n");
            sb.Append("  specs = {\n");
            // Keys are sorted numerically. For example "262" and "71" come out as 71 then 262, and
            // non-numeric keys sort as 0 and are then skipped.
            var keys = specs.OrderBy(x => Int(x.Key));
            foreach (var kv in keys)
            {
                int sid = Int(kv.Key);
                var cells = kv.Value as Dictionary<string, object>;
                if (sid <= 0 || cells == null) continue;
                sb.Append("    [").Append(sid).Append("] = {");
                foreach (string cell in new[] { "mplus", "raid" })
                {
                    object cv;
                    if (!cells.TryGetValue(cell, out cv)) continue;
                    var m = cv as Dictionary<string, object>;
                    if (m == null) continue;
                    object st, lc, pct, n;
                    m.TryGetValue("state", out st);
                    // A missing or unknown state is written as "open".
                    string state = Convert.ToString(st) ?? "open";
                    if (state != "open" && state != "scheduled" && state != "live" && state != "testing") state = "open";
                    m.TryGetValue("pct", out pct); m.TryGetValue("n", out n);
                    // pct is clamped to 0..100, so 130 becomes 100 and -5 becomes 0.
                    sb.Append(' ').Append(cell).Append(" = { pct = ").Append(Math.Max(0, Math.Min(100, Int(pct))))
                      .Append(", n = ").Append(Math.Max(0, Int(n))).Append(", state = ").Append(Q(state));
                    if (m.TryGetValue("launch", out lc) && lc != null)
                    {
                        sb.Append(", launch = ").Append(Q(lc));
                        DateTimeOffset ts;
                        // launchTs is added only when launch parses as a date. A value without an
                        // offset is read as local time before conversion to Unix seconds.
                        if (DateTimeOffset.TryParse(Convert.ToString(lc), CultureInfo.InvariantCulture, DateTimeStyles.None, out ts))
                            sb.Append(", launchTs = ").Append(ts.ToUnixTimeSeconds());
                    }
                    object nm;
                    // Only non-blank strings are kept. The names table is written only if at least
                    // one remains.
                    if (m.TryGetValue("names", out nm) && nm is System.Collections.IEnumerable && !(nm is string))
                    {   // BOSS 名（短名数组）
                        var qs = new List<string>();
                        foreach (var q in (System.Collections.IEnumerable)nm)
                            if (q is string && !string.IsNullOrWhiteSpace((string)q)) qs.Add(Q(q));
                        if (qs.Count > 0) sb.Append(", names = { ").Append(string.Join(", ", qs)).Append(" }");
                    }
                    // Missing or non-object cells are skipped, so a spec with neither mplus nor
                    // raid still renders as "[id] = { },".
                    sb.Append(" },");
                }
                sb.Append(" },\n");
            }
            sb.Append("  },\n}\n");
            return sb.ToString();
        }
    }
}
