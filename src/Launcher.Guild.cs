using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DalvoVel
{
    partial class Launcher : Form
    {
        // ===== 公会 ==========================================================

        void DrawGuild(Graphics g)
        {
            // The content area starts at x = 100 and is w = 1080 − 100 − 24 = 956 pixels wide. The
            // left and right columns below are both measured from these two values.
            float m = 100, w = 1080 - m - 24;

            Dictionary<string, object> j;
            DateTime at; string err;
            // Copies the latest sync result, its time and its last error under Guild.Lock. The
            // rest of the paint then works from one consistent set, even if a background sync
            // replaces them in the meantime.
            lock (Guild.Lock) { j = Guild.Last; at = Guild.LastAt; err = Guild.LastErr; }

            // Reads "sync" and then "guild" with as-casts and key checks. When either level is
            // absent or not a dictionary, gInfo ends up null and the title falls back to the
            // generic heading.
            var sync = j != null ? j["sync"] as Dictionary<string, object> : null;
            var gInfo = sync != null && sync.ContainsKey("guild") ? sync["guild"] as Dictionary<string, object> : null;

            Txt(g, GS(gInfo, "name") is var gn1 && gn1 != "" ? gn1 : L.S("公会", "Guild"), F(26, true), CTxt, m, 44);

            // Picks the subtitle in a fixed order. First comes the signed-out state. Next comes no
            // sync data yet, which splits into a network error (err == "net") or still syncing.
            // Last comes the download time, with any pending _gMsg status appended.
            string sub;
            if (string.IsNullOrEmpty(_app.Cfg.Sess))
                sub = L.S("还没登录：扫码登录后，日程、组队和在线成员会出现在这里", "Not signed in - sign in to see events, groups and who is online");
            else if (j == null)
                sub = err == "net" ? L.S("同步失败，稍后会自动重试", "Sync failed - retrying automatically")
                                   : L.S("正在同步…", "Syncing…");
            else
                sub = L.S("下载 ", "Downloaded ") + at.ToString("HH:mm") + (_gMsg != "" ? "  ·  " + _gMsg : "");

            DateTime ua; bool uok; string umsg; Dictionary<string, object> lot; long lgid;
            // The upload status and the loot summary are copied under the same lock, so they stay
            // consistent within this paint.
            lock (Guild.Lock) { ua = Guild.LastUpAt; uok = Guild.LastUpOk; umsg = Guild.LastUpMsg; lot = Guild.Loot; lgid = Guild.LootGid; }
            Txt(g, sub, F(13), CFaint, m, 84);
            if (!string.IsNullOrEmpty(_app.Cfg.Sess))
            {
                // The upload status has three cases: switched off, never uploaded (LastUpAt is
                // still DateTime.MinValue), or the last upload time followed by its message.
                string up = !_app.Cfg.GuildUp ? L.S("上传：没开（右边打开「同步我的报名和叫人」）", "Upload: off")
                          : ua == DateTime.MinValue ? L.S("上传：还没有新内容（下线 / 手动同步后自动传）", "Upload: nothing yet (uploads after you log out)")
                          : L.S("上传 ", "Uploaded ") + ua.ToString("HH:mm") + "  ·  " + umsg;
                // The upload text is placed directly after the subtitle by measuring the
                // subtitle's width. It turns bold and uses CBad only when an upload has happened
                // and failed.
                float wSub = Wd(g, sub, F(13));
                Txt(g, "  ·  " + up, F(13, ua != DateTime.MinValue && !uok),
                    !_app.Cfg.GuildUp ? CFaint : ua == DateTime.MinValue ? CFaint : (uok ? COk : CBad), m + wSub, 84);
            }

            // With w = 956, the right column starts at 100 + 956 − 320 = 736.
            float rightW = 320, rightX = m + w - rightW;
            float y = 124;

            // The left column gets 956 − 320 − 20 = 616 pixels, which leaves a 20-pixel gutter
            // before the right column.
            float colW = w - rightW - 20;

            // Without a session, the left column shows only the sign-in button. Events, groups,
            // loot and the feature block are skipped entirely.
            if (string.IsNullOrEmpty(_app.Cfg.Sess))
            {
                var bl = new RectangleF(m, y, 180, 44);
                Fill(g, bl, 10, Hov("g_login") ? Color.FromArgb(255, 205, 90) : CGold);
                TxtBox(g, L.S("扫码登录 ›", "Sign in ›"), F(15, true), Color.FromArgb(30, 22, 8), bl, StringAlignment.Center);
                Hit("g_login", bl);
            }
            else
            {
                float ltop = y;
                // The loot card appears only when the loot summary has members. The total is the
                // sum of each member's "n". The preview lists the four highest counts: members
                // with 5, 9, 2, 7 and 3 items total 26 and show "9 7 5 3" with their names.
                var mem = lot != null ? GA(lot, "members") : new List<Dictionary<string, object>>();
                if (mem.Count > 0)
                {
                    long tot = 0; foreach (var m0 in mem) tot += GL(m0, "n");
                    var lr = new RectangleF(m, ltop, colW, 58);
                    Fill(g, lr, 10, Hov("g_loot") ? CCardHi : CCard);
                    Txt(g, L.S("公会出货 · 近 30 天", "Guild loot · 30 days"), F(15, true), CTxt, lr.X + 16, lr.Y + 8);
                    string top = string.Join("  ", mem.OrderByDescending(m0 => GL(m0, "n")).Take(4)
                        .Select(m0 => GS(m0, "name") + " " + GL(m0, "n")).ToArray());
                    TxtBox(g, mem.Count + L.S(" 人 · ", " players · ") + tot + L.S(" 件  ·  ", " items  ·  ") + top,
                        F(12), CFaint, new RectangleF(lr.X + 16, lr.Y + 32, lr.Width - 130, 20), StringAlignment.Near);
                    TxtBox(g, L.S("去网站看 ›", "Open ›"), F(13, true), Hov("g_loot") ? Color.White : CGold,
                        new RectangleF(lr.Right - 110, lr.Y, 96, lr.Height), StringAlignment.Far);
                    Hit("g_loot", lr);
                    // The guild id is recorded during paint because the g_loot click handler reads
                    // it back. That handler opens the site only when the id is positive.
                    _lootGid = lgid;
                    // Each card advances ltop by its height plus a gap: 58 + 12 = 70 here, 40 + 12
                    // = 52 for the phone card below, and 58 + 8 = 66 for event and request cards.
                    ltop += 70;
                }
                var mp = new RectangleF(m, ltop, colW, 40);
                Fill(g, mp, 10, Hov("g_mp") ? CCardHi : CCard);
                Txt(g, L.S("手机上看公会：小程序「社区」", "On your phone: mini program"), F(13, true), CTxt, mp.X + 16, mp.Y + 10);
                TxtBox(g, L.S("扫码 / 怎么用 ›", "Scan / how ›"), F(12, true), Hov("g_mp") ? Color.White : CGold,
                    new RectangleF(mp.Right - 140, mp.Y, 126, mp.Height), StringAlignment.Far);
                Hit("g_mp", mp);
                ltop += 52;
                // Both helpers draw their block at ltop and return the y where the next block
                // should start.
                ltop = DrawRosterMapEntry(g, m, ltop, colW);
                ltop = DrawGuildFeatureBlock(g, m, ltop, colW);

                Txt(g, L.S("日程", "Events"), F(15, true), CTxt, m, ltop); ltop += 30;
                // Events are sorted by start time, and only the earliest three are shown.
                var evs = GA(sync, "events").OrderBy(e => GL(e, "start")).Take(3).ToList();
                if (evs.Count == 0) { Txt(g, L.S("最近 7 天没有活动", "No events in the next 7 days"), F(13), CFaint, m, ltop); ltop += 30; }
                foreach (var ev in evs)
                {
                    var r = new RectangleF(m, ltop, colW, 58);
                    Fill(g, r, 10, CCard);
                    Txt(g, GS(ev, "title"), F(15, true), CTxt, r.X + 16, r.Y + 8);
                    string me = GS(ev, "my");
                    // Capacity is shown as max(size, yes), so an overfilled event never reads
                    // above its limit. For example, size 10 with 12 sign-ups shows "12/12".
                    Txt(g, WhenText(GL(ev, "start")) + "  ·  " + GL(ev, "yes") + "/" + Math.Max(GL(ev, "size"), GL(ev, "yes")) + L.S(" 人", ""),
                        F(12), CFaint, r.X + 16, r.Y + 32);

                    // The hit id is the five-character prefix "g_ev:" plus the event id.
                    // HandleGuildClick strips that prefix back off.
                    string gid = "g_ev:" + GS(ev, "id");
                    // An event counts as joined when the server reports "my" == "yes" or when a
                    // local response already succeeded (it is in _gDone). This makes the button
                    // flip before the next sync confirms it.
                    bool joined = me == "yes" || _gDone.Contains(gid);
                    var bb = new RectangleF(r.Right - 104, r.Y + 13, 90, 32);
                    Fill(g, bb, 8, joined ? Color.FromArgb(38, 60, 44) : (Hov(gid) ? Color.FromArgb(255, 205, 90) : CGold));
                    TxtBox(g, joined ? L.S("已报名", "Signed up") : L.S("报名", "Sign up"), F(13, true),
                        joined ? COk : Color.FromArgb(30, 22, 8), bb, StringAlignment.Center);
                    // Joined buttons register no hit area, so they cannot be clicked again.
                    if (!joined) Hit(gid, bb);
                    ltop += 66;
                }

                ltop += 6;
                Txt(g, L.S("正在找人", "Looking for group"), F(15, true), CTxt, m, ltop); ltop += 30;
                // Only requests whose state is empty or "open" are listed, and at most four of
                // them.
                var reqs = GA(sync, "reqs").Where(r => GS(r, "state") == "" || GS(r, "state") == "open").Take(4).ToList();
                if (reqs.Count == 0) { Txt(g, L.S("现在没人在找人", "Nobody is looking right now"), F(13), CFaint, m, ltop); }
                foreach (var ev in reqs)
                {
                    // Drawing stops once ltop passes 600, even if fewer than four requests have
                    // been drawn.
                    if (ltop > 600) break;
                    var r = new RectangleF(m, ltop, colW, 58);
                    Fill(g, r, 10, CCard);
                    Txt(g, GS(ev, "title"), F(15, true), CTxt, r.X + 16, r.Y + 8);
                    Txt(g, (GS(ev, "need") != "" ? L.S("缺 ", "Need ") + GS(ev, "need") + "  ·  " : "") +
                           GS(ev, "owner") + "  ·  " + WhenText(GL(ev, "start")),
                        F(12), CFaint, r.X + 16, r.Y + 32);

                    string gid = "g_rq:" + GS(ev, "id");
                    bool joined = GS(ev, "my") == "yes" || _gDone.Contains(gid);
                    var bb = new RectangleF(r.Right - 104, r.Y + 13, 90, 32);
                    Fill(g, bb, 8, joined ? Color.FromArgb(38, 60, 44) : (Hov(gid) ? Color.FromArgb(255, 205, 90) : CGold));
                    TxtBox(g, joined ? L.S("已响应", "Joined") : L.S("来！", "I'm in"), F(13, true),
                        joined ? COk : Color.FromArgb(30, 22, 8), bb, StringAlignment.Center);
                    if (!joined) Hit(gid, bb);
                    ltop += 66;
                }
            }

            // 右边：在线人数和开关
            float ry = 124;

            var on = new RectangleF(rightX, ry, rightW, 64);
            Fill(g, on, 10, CCard);
            // The large number on the right is the count of entries in the sync's "online" list.
            int nOn = GA(sync, "online").Count;
            TxtBox(g, nOn.ToString(System.Globalization.CultureInfo.InvariantCulture), F(26, true), nOn > 0 ? COk : CFaint, new RectangleF(on.X + 12, on.Y, 60, on.Height), StringAlignment.Center);
            Txt(g, L.S("人在线", "online now"), F(14, true), CTxt, on.X + 78, on.Y + 12);
            Txt(g, L.S("装了 GuildInsight 或更新器的成员", "members with GuildInsight or the updater"), F(11), CFaint, on.X + 78, on.Y + 36);
            ry += 76;

            // The toggle rows are chained: each GRow returns the y for the next row.
            ry = GRow(g, "tg_g_up", rightX, ry, rightW,
                L.S("同步我的报名和叫人到微信", "Sync my sign-ups & calls to WeChat"),
                L.S("读 GuildInsight 存档里的报名 / 叫人，默认开（插件「隐私」里也能关）", "From the GuildInsight save · on by default"),
                _app.Cfg.GuildUp);
            ry = GRow(g, "tg_g_out", rightX, ry, rightW,
                L.S("让公会看到我在线（游戏外）", "Show me online outside the game"),
                L.S("游戏运行时每 5 分钟报一次，默认关", "Every 5 min in game · off by default"),
                _app.Cfg.GuildOutside);
            ry = GRow(g, "tg_g_zone", rightX, ry, rightW,
                L.S("让公会看到我的区域", "Share my zone with the guild"),
                L.S("只给本公会看，默认关", "Guild members only · off by default"),
                _app.Cfg.GuildZone);

            ry += 6;
            Txt(g, L.S("桌面通知", "Desktop notifications"), F(13, true), CTxt, rightX, ry); ry += 24;
            ry = GRow(g, "tg_g_ne", rightX, ry, rightW, L.S("开团提醒", "Raid / event reminders"), "", _app.Cfg.GuildNtfEvent);
            ry = GRow(g, "tg_g_nl", rightX, ry, rightW, L.S("有人叫我", "Someone calls for my role"), "", _app.Cfg.GuildNtfLfg);
            ry = GRow(g, "tg_g_nm", rightX, ry, rightW, L.S("车队缺我", "M+ team needs me"), "", _app.Cfg.GuildNtfMplus);

            // The feature overlay is drawn last so that it covers everything else on the page. It
            // is drawn only when _gfStep is above zero.
            DrawQuietHours(g, rightX, ry, rightW);
            if (_gfStep > 0) DrawGuildFeatureOverlay(g);
        }
        void DrawQuietHours(Graphics g, float x, float y, float w)
        {
            var r = new RectangleF(x, y, w, 40);
            Fill(g, r, 10, Hov("g_dnd") ? CCardHi : CCard);
            string d = _app.Cfg.GuildDnd;
            // GuildDnd holds an "a-b" hour range, and "0-0" means off. For example, "23-8" is
            // displayed as "23:00 – 8:00".
            string txt = d == "0-0" ? L.S("关", "Off") : d.Replace("-", ":00 – ") + ":00";
            Txt(g, L.S("勿扰时段", "Quiet hours"), F(13, true), CTxt, r.X + 14, r.Y + 10);
            TxtBox(g, txt, F(13), CGold, new RectangleF(r.Right - 140, r.Y, 126, r.Height), StringAlignment.Far);
            Hit("g_dnd", r);
        }

        // 一行开关，返回下一行的纵坐标
        float GRow(Graphics g, string id, float x, float y, float w, string title, string sub, bool on)
        {
            // A row is 40 pixels high without a subtitle and 56 with one. The switch is centred
            // vertically, for example (56 − 22) / 2 = 17 pixels from the top.
            float h = sub == "" ? 40 : 56;
            var r = new RectangleF(x, y, w, h);
            Fill(g, r, 10, Hov(id) ? CCardHi : CCard);
            Txt(g, title, F(13, true), CTxt, r.X + 14, r.Y + (sub == "" ? 10 : 8));
            if (sub != "") TxtBox(g, sub, F(11), CFaint, new RectangleF(r.X + 14, r.Y + 29, w - 84, 18), StringAlignment.Near);
            var sw = new RectangleF(r.Right - 54, r.Y + (h - 22) / 2, 40, 22);
            Fill(g, sw, 11, on ? CGold : Color.FromArgb(58, 62, 72));
            // The white knob sits at the right end of the track when on and at the left end when
            // off.
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, on ? sw.Right - 19 : sw.X + 3, sw.Y + 3, 16, 16);
            Hit(id, r);
            // The 8-pixel gap is included in the returned y, so callers can place the next row
            // directly.
            return y + h + 8;
        }

        bool HandleGuildClick(string id)
        {
            // While the guild page is open, the featured-slot handler gets the first chance at the
            // click.
            if (_page == "guild" && HandleGuildFeatureClick(id)) return true;
            var cfg = _app.Cfg;
            // Shared by the three privacy toggles only: it saves the config, reports the new
            // up/out/zone flags, runs GuildTick(false) and repaints. The notification toggles just
            // save and repaint.
            Action click = () => { cfg.Save(); Telemetry.Send("gld_opt", new Dictionary<string, object> { { "up", cfg.GuildUp ? 1 : 0 }, { "out", cfg.GuildOutside ? 1 : 0 }, { "zone", cfg.GuildZone ? 1 : 0 } }); _app.GuildTick(false); Invalidate(); };

            switch (id)
            {
                case "nav_guild":
                    _page = "guild"; _gMsg = "";
                    // Opening the page clears the status message, forces the next guild sync and
                    // refreshes the feature data. The refresh callback posts a repaint to the UI
                    // thread and swallows the exception BeginInvoke throws if the form's handle is
                    // gone.
                    Guild.ForceNext(); _app.GuildTick(true);
                    GuildFeature.Refresh(cfg, true, () => { try { BeginInvoke((System.Windows.Forms.MethodInvoker)Invalidate); } catch { } });
                    Invalidate();
                    return true;
                case "g_mp": _mpKind = "gins"; _mpOpen = true; Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_gins_mp" } }); Invalidate(); return true;
                case "g_loot":
                    // Does nothing until a paint has recorded a positive loot guild id.
                    if (_lootGid > 0) OpenSite("/wow/guilds/" + _lootGid, "upd_guild_loot");
                    return true;

                case "g_login":
                    // Signing in switches to the routes page and starts its login flow, with
                    // _gLoginBack set.
                    _page = "routes"; EnsureRoutes(false); StartRtLogin(); _gLoginBack = true; Invalidate(); return true;
                // GuildUpSet is set along with the flip, marking that this option has been changed
                // explicitly.
                case "tg_g_up": cfg.GuildUp = !cfg.GuildUp; cfg.GuildUpSet = true; click(); return true;
                case "tg_g_out": cfg.GuildOutside = !cfg.GuildOutside; click(); return true;
                case "tg_g_zone": cfg.GuildZone = !cfg.GuildZone; click(); return true;
                case "tg_g_ne": cfg.GuildNtfEvent = !cfg.GuildNtfEvent; cfg.Save(); Invalidate(); return true;
                case "tg_g_nl": cfg.GuildNtfLfg = !cfg.GuildNtfLfg; cfg.Save(); Invalidate(); return true;
                case "tg_g_nm": cfg.GuildNtfMplus = !cfg.GuildNtfMplus; cfg.Save(); Invalidate(); return true;
                case "g_dnd":
                    // Cycles the quiet hours through 0-8, then 23-8, then 0-0, then back to 0-8.
                    // Any other stored value also moves to 0-8.
                    cfg.GuildDnd = cfg.GuildDnd == "0-8" ? "23-8" : cfg.GuildDnd == "23-8" ? "0-0" : "0-8";
                    cfg.Save(); Invalidate(); return true;
            }

            // 报名 / 响应
            if (id.StartsWith("g_ev:") || id.StartsWith("g_rq:"))
            {
                string kind = id.StartsWith("g_ev:") ? "event" : "req";
                // Both "g_ev:" and "g_rq:" are five characters long, so Substring(5) leaves the
                // bare id for either kind.
                string rid  = id.Substring(5);
                long gid; string role;
                // The guild id and the user's role are read from the latest sync under the lock.
                // Without sync data, gid is 0.
                lock (Guild.Lock) {
                    gid = Guild.Last != null ? GL(Guild.Last, "gid") : 0;
                    var s = Guild.Last != null ? Guild.Last["sync"] as Dictionary<string, object> : null;
                    var me = s != null && s.ContainsKey("me") ? s["me"] as Dictionary<string, object> : null;
                    role = GS(me, "role");
                }

                // The "sending" status is shown at once, and the network call runs on the thread
                // pool so the UI is not blocked.
                _gMsg = L.S("提交中…", "Sending…"); Invalidate();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    int st = 0;
                    // Any exception leaves st at 0, which falls through to the generic "try again"
                    // message.
                    try { st = Guild.Respond(cfg, kind, rid, gid, "yes", role); } catch { }
                    // The result is applied on the UI thread. A 200 records the id in _gDone and
                    // forces a sync. A 401 clears the session, so the next paint shows the
                    // signed-out page. Anything else shows a retry message.
                    try { BeginInvoke((System.Windows.Forms.MethodInvoker)(() =>
                    {
                        if (st == 200) { _gDone.Add(id); _gMsg = L.S("已报名，上线后游戏里也会看到", "Done - you'll see it in game next login"); _app.GuildTick(true); }
                        else if (st == 401) { cfg.Sess = ""; cfg.Save(); _gMsg = L.S("登录过期了，请重新扫码", "Session expired - sign in again"); }
                        else _gMsg = L.S("没成功，稍后再试", "Didn't go through - try again");
                        Invalidate();
                    })); } catch { }
                });
                return true;
            }
            // Returning false lets the caller pass the id to other handlers.
            return false;
        }

        // 公会页上的招募精选位入口

        float DrawGuildFeatureBlock(Graphics g, float x, float y, float w)
        {
            // When Program.Shot is set, feature data is fetched synchronously if none is cached
            // yet. Then GI_UPDATER_SHOT_GF ("sku:step:value") is applied. For example,
            // "retail:2:x" opens retail, sets step 2, stores "x" in _gfCh and uses Program.MpQr.
            // Steps 3 and 4 fill in fixed done or error text.
            if (Program.Shot != null)
            {
                if (GuildFeature.Last == null) GuildFeature.RefreshNow(_app.Cfg);
                string spec = Environment.GetEnvironmentVariable("GI_UPDATER_SHOT_GF") ?? "";
                // _gfShotDone makes the spec apply only once, instead of on every paint.
                if (spec != "" && _gfStep == 0 && !_gfShotDone)
                {
                    _gfShotDone = true;
                    var p = spec.Split(':');
                    OpenGuildFeature(p[0]);
                    // The extra fields apply only if OpenGuildFeature actually reached step 1. It
                    // returns early when the user manages no guilds.
                    if (_gfStep > 0 && p.Length > 2) _gfCh = p[2];
                    if (_gfStep > 0 && p.Length > 1)
                    {
                        // If the step does not parse, st is 0: _gfStep stays 1 and none of the
                        // step-specific values below are set.
                        int st; if (int.TryParse(p[1], out st)) _gfStep = st;
                        if (st == 2) _gfQr = Program.MpQr;
                        if (st == 4) _gfErr = "原因：服务器返回 503。也可以去网站购买，同一套订单。";
                        if (st == 3) _gfDone = "精选中，至 10-19 20:00";
                    }
                }
            }
            else GuildFeature.Refresh(_app.Cfg, false, () => { try { BeginInvoke((System.Windows.Forms.MethodInvoker)Invalidate); } catch { } });
            // The cached reference is taken under GuildFeature.Lock and then read outside it.
            Dictionary<string, object> d; lock (GuildFeature.Lock) { d = GuildFeature.Last; }
            var bar = new RectangleF(x, y, w, 40);
            Fill(g, bar, 10, Hov("gf_open") ? CCardHi : CCard);
            Txt(g, L.S("招募精选位", "Featured slots"), F(13, true), CTxt, bar.X + 16, bar.Y + 10);
            float tw = Wd(g, L.S("招募精选位", "Featured slots"), F(13, true));

            string seats = "";
            if (d != null)
            {
                // For each of the two tiers present, this appends used/cap plus any queue length.
                // A cap that is missing or ≤ 0 becomes 3. For example, used 2, seats 0 and queue 1
                // gives "Retail 2/3 queue 1".
                var gs = CommunityData.Obj(d, "games") as Dictionary<string, object>;
                foreach (string sku in new[] { "forever", "retail" })
                {
                    var tr = CommunityData.Obj(gs, sku);
                    if (tr == null) continue;
                    long used = (long)CommunityData.N(tr, "used"), q = (long)CommunityData.N(tr, "queue"), cap = (long)CommunityData.N(tr, "seats");
                    if (cap <= 0) cap = 3;
                    seats += (seats != "" ? "  ·  " : "") + (sku == "retail" ? L.S("正式服 ", "Retail ") : L.S("无限 ", "Forever ")) + used + "/" + cap + (q > 0 ? L.S(" 排队 ", " queue ") + q : "");
                }
            }
            // A guild of the user's that has non-empty state text takes precedence over the seat
            // summary. When neither is available, "Loading…" is shown.
            var mine = GuildFeature.Mine();
            var show = mine.FirstOrDefault(m => GuildFeature.StateText(m) != "");
            string txt = show != null ? CommunityData.S(show, "name") + "：" + GuildFeature.StateText(show)
                       : seats != "" ? seats : L.S("正在读取席位…", "Loading…");
            // The text box starts 26 pixels past the measured title width and leaves 150 pixels
            // for the button on the right.
            TxtBox(g, txt, F(11.5f), show != null ? CGold : CFaint, new RectangleF(bar.X + 26 + tw, bar.Y, bar.Width - tw - 150, bar.Height), StringAlignment.Near);
            TxtBox(g, L.S("购买 / 续费 ›", "Buy / renew ›"), F(12, true), Hov("gf_open") ? Color.White : CGold,
                new RectangleF(bar.Right - 130, bar.Y, 116, bar.Height), StringAlignment.Far);
            Hit("gf_open", bar);
            // The bar's 40 pixels plus a 12-pixel gap.
            return y + 52;
        }

        void OpenGuildFeature(string sku)
        {
            // The tier click is reported even when it goes no further. If the user manages no
            // guilds, the code shows a message, forces a feature refresh, and leaves _gfStep
            // unchanged so the overlay stays closed.
            var mine = GuildFeature.Mine();
            Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_gf_tier" }, { "sku", sku } });
            if (mine.Count == 0)
            {
                _gMsg = L.S("只有会长或有审批权的管理员能为公会购买（先在小程序 / 网站挂招募卡）", "Only guild masters / officers with approval rights can buy");
                GuildFeature.Refresh(_app.Cfg, true, () => { try { BeginInvoke((System.Windows.Forms.MethodInvoker)Invalidate); } catch { } });
                Invalidate(); return;
            }
            // Clears every piece of per-purchase state so a previous attempt does not leak into
            // the new one.
            _gfSku = sku; _gfErr = null; _gfQr = null; _gfOrder = null; _gfDone = "";
            long cur = 0; lock (Guild.Lock) { if (Guild.Last != null) cur = GL(Guild.Last, "gid"); }
            // Preselects the currently synced guild if the user manages it, and otherwise the
            // first managed guild.
            _gfGid = mine.Any(m => (long)CommunityData.N(m, "id") == cur) ? cur : (long)CommunityData.N(mine[0], "id");
            _gfStep = 1;
            Invalidate();
        }

        Dictionary<string, object> GfGuild()
        {
            // Returns null once _gfGid is no longer among the guilds the user manages.
            return GuildFeature.Mine().FirstOrDefault(m => (long)CommunityData.N(m, "id") == _gfGid);
        }
    }
}
