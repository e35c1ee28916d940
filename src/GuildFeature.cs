/*
 * Fetches the guild featured-slot status (featured or queued) from the server and turns it into
 * display text for the UI. Refresh fetches on a thread-pool thread, with a 60-second throttle and
 * a busy flag, and RefreshNow fetches on the calling thread. Both store a successful response in
 * Last, with LastAt, under Lock. Plan, Price, Available and Mine read a snapshot of Last. Price
 * and Available fall back to fixed values when the status has not been fetched. EstText, StateText
 * and Bj format per-guild fields from that status into bilingual text in Beijing time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace DalvoVel
{
    /// <summary>公会扶持位（精选 / 排队）：状态拉取 + 显示。</summary>
    public static class GuildFeature
    {
        /// <summary>/api/wow/guild/feature/status 最近一次成功结果（读写加 Lock）。</summary>
        public static Dictionary<string, object> Last;
        /// <summary>
        /// Guards Last and LastAt as a pair; readers copy the reference under the lock and then
        /// read the dictionary without holding it.
        /// </summary>
        public static readonly object Lock = new object();
        public static DateTime LastAt = DateTime.MinValue;
        /// <summary>
        /// Set while a background Refresh is running, so further Refresh calls return at once
        /// instead of starting a second request.
        /// </summary>
        static volatile bool _busy;

        public static readonly string[] Skus = new[] { "d7", "d30", "e7" };

        public static string PlanName(string sku)
        {
            // Any sku other than d30 or e7, including null or an unknown value, gets the 7-day
            // label.
            if (sku == "d30") return L.S("30 天", "30 days");
            if (sku == "e7") return L.S("早鸟 7 天", "Early bird 7 days");
            return L.S("7 天", "7 days");
        }

        public static Dictionary<string, object> Plan(string sku)
        {
            Dictionary<string, object> last;
            // Copies only the reference under the lock; the first plan whose "sku" matches wins,
            // and no match gives null.
            lock (Lock) last = Last;
            foreach (var p in CommunityData.Arr(last, "plans")) if (CommunityData.S(p, "sku") == sku) return p;
            return null;
        }

        public static double Price(string sku)
        {
            var p = Plan(sku);
            // A plan from the server takes precedence; the constants below apply only when Plan
            // returns null.
            if (p != null) return CommunityData.N(p, "price");
            // 服务端没给（接口失败）时的兜底
            if (sku == "d30") return 49;
            if (sku == "e7") return 9.9;
            return 19.9;
        }

        public static bool Available(string sku)
        {
            var p = Plan(sku);
            // With no server plan, every sku except e7 counts as available, and e7 counts as
            // available only before a fixed UTC cutoff.
            if (p == null) return sku != "e7" || DateTime.UtcNow < new DateTime(2026, 11, 4, 16, 0, 0, DateTimeKind.Utc);
            object v;
            // A server plan is unavailable only when "available" is a real bool false; a missing
            // key or a non-bool value such as the string "no" counts as available.
            return !p.TryGetValue("available", out v) || !(v is bool) || (bool)v;
        }

        public static string Money(double v)
        {
            // Keeps up to two decimals with no trailing zeros: 19.9 gives "¥19.9", 49 gives "¥49",
            // 9.999 rounds to "¥10".
            return "¥" + v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>ISO 时间 → 北京时间简写 M-d HH:mm</summary>
        public static string Bj(string iso)
        {
            DateTime d;
            // The text is read as UTC and kept as UTC; empty or unparseable input gives an empty
            // string.
            if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) return "";
            // Adds 8 hours for Beijing time, so 16:30 UTC shows as 0:30 on the next day.
            return d.AddHours(8).ToString("M-d HH:mm", CultureInfo.InvariantCulture);
        }

        public static List<Dictionary<string, object>> Mine()
        {
            Dictionary<string, object> last;
            lock (Lock) last = Last;
            return CommunityData.Arr(last, "mine");
        }

        public static void Refresh(Config cfg, bool force, Action done)
        {
            // Skips while a fetch is running, and skips within 60 s of the last success unless
            // force is set; a skipped call never invokes done.
            if (_busy || (!force && (DateTime.Now - LastAt).TotalSeconds < 60)) return;
            _busy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> resp; string r, err;
                    int code = RouteApi.Call("GET", "/api/wow/guild/feature/status", null, cfg, out resp, out r, out err);
                    if (code == 200 && resp != null) { lock (Lock) { Last = resp; LastAt = DateTime.Now; } }
                    else Log.Write("精选位状态拉取失败 HTTP " + code);
                }
                catch (Exception ex)
                {
                    Log.Write("精选位状态拉取异常: " + ex.Message);
                }
                finally { _busy = false; }
                // Runs after the busy flag is cleared, whether the fetch succeeded or failed, on
                // the pool thread; exceptions from the callback are swallowed.
                if (done != null) { try { done(); } catch { } }
            });
        }

        public static void RefreshNow(Config cfg)
        {
            // Blocks the caller and ignores the busy flag and the throttle; failures leave Last
            // unchanged and are not logged.
            try
            {
                Dictionary<string, object> resp; string r, err;
                int code = RouteApi.Call("GET", "/api/wow/guild/feature/status", null, cfg, out resp, out r, out err);
                if (code == 200 && resp != null) { lock (Lock) { Last = resp; LastAt = DateTime.Now; } }
            }
            catch { }
        }

        public static string EstText(Dictionary<string, object> guild, string sku)
        {
            // Reads guild.estimate[sku]; when it is missing or not a dictionary, the result is
            // empty text.
            var e = CommunityData.Obj(CommunityData.Obj(guild, "estimate"), sku) as Dictionary<string, object>;
            if (e == null) return "";
            bool queued = CommunityData.Obj(e, "queued") is bool && (bool)CommunityData.Obj(e, "queued");
            bool renew = CommunityData.Obj(e, "renew") is bool && (bool)CommunityData.Obj(e, "renew");
            // A queued estimate takes precedence over renew; the position is cast to int, so a
            // value such as 3.0 shows as 3.
            if (queued) return L.S("满席排队第 ", "Seats full: queue #") + (int)CommunityData.N(e, "pos") + L.S(" 位，预计 ", ", expected start ") + Bj(CommunityData.S(e, "start")) + L.S(" 开始", "");
            if (renew) return L.S("续费：接在当前这段后面，", "Renewal: added after the current period, from ") + Bj(CommunityData.S(e, "start")) + L.S(" 起", "");
            return L.S("付款后立即生效，至 ", "Starts as soon as you pay, until ") + Bj(CommunityData.S(e, "end"));
        }

        /// <summary>当前精选 / 排队的一句话说明。</summary>
        public static string StateText(Dictionary<string, object> guild)
        {
            // Featured is checked before queued, so a guild flagged as both shows only its
            // featured end time.
            if (CommunityData.Obj(guild, "featured") is bool && (bool)CommunityData.Obj(guild, "featured")) return L.S("精选中，至 ", "Featured until ") + Bj(CommunityData.S(guild, "featuredUntil"));
            if (CommunityData.Obj(guild, "queued") is bool && (bool)CommunityData.Obj(guild, "queued")) return L.S("排队第 ", "Queue #") + (int)CommunityData.N(guild, "queuePos") + L.S(" 位", "");
            return "";
        }
    }
}
