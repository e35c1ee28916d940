using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalvoVel
{
    internal partial class Launcher : Form
    {
        /// <summary>
        /// Dark-theme palette shared by the drawing code in this partial class; CGold is the accent
        /// for selected or primary elements, and CFaint marks secondary text and the "—"
        /// placeholders.
        /// </summary>
        private static readonly Color CBg = Color.FromArgb(18, 20, 25);
        private static readonly Color CSide = Color.FromArgb(11, 12, 16);
        private static readonly Color CCard = Color.FromArgb(26, 29, 36);
        private static readonly Color CCardHi = Color.FromArgb(32, 36, 44);
        private static readonly Color CLine = Color.FromArgb(40, 44, 54);
        private static readonly Color CGold = Color.FromArgb(240, 190, 70);
        private static readonly Color CGoldDk = Color.FromArgb(150, 118, 40);
        private static readonly Color CTxt = Color.FromArgb(236, 236, 238);
        private static readonly Color CFaint = Color.FromArgb(140, 146, 156);
        private static readonly Color COk = Color.FromArgb(96, 200, 124);
        private static readonly Color CBad = Color.FromArgb(236, 112, 100);
        private static readonly Color CBlue = Color.FromArgb(96, 160, 240);
        /// <summary>
        /// Parallel arrays: index i pairs an icon key with an amount, and the last pair carries an
        /// amount of 0.
        /// </summary>
        private static readonly string[] TipIcon = { "tea", "fire", "gear", "guard", "trophy", "scroll" };
        private static readonly double[] TipAmt = { 10, 20, 50, 100, 200, 0 };
        /// <summary>
        /// Keys are the same uppercase class tokens that RmClassName translates. DrawRosterMap
        /// looks up row.Cls here and falls back to CTxt for null or unknown tokens.
        /// </summary>
        private static readonly Dictionary<string, Color> ClsColor = new Dictionary<string, Color>
        {
            { "WARRIOR", Color.FromArgb(198, 155, 109) },
            { "PALADIN", Color.FromArgb(244, 140, 186) },
            { "HUNTER", Color.FromArgb(170, 211, 114) },
            { "ROGUE", Color.FromArgb(255, 244, 104) },
            { "PRIEST", Color.White },
            { "DEATHKNIGHT", Color.FromArgb(196, 30, 58) },
            { "SHAMAN", Color.FromArgb(0, 112, 221) },
            { "MAGE", Color.FromArgb(63, 199, 235) },
            { "WARLOCK", Color.FromArgb(135, 136, 238) },
            { "MONK", Color.FromArgb(0, 255, 152) },
            { "DRUID", Color.FromArgb(255, 124, 10) },
            { "DEMONHUNTER", Color.FromArgb(163, 48, 201) },
            { "EVOKER", Color.FromArgb(51, 147, 127) },
        };
        private static readonly Color CAmber = Color.FromArgb(240, 170, 60);
        private static readonly Color CPurple = Color.FromArgb(167, 139, 250);
        /// <summary>
        /// The empty string means "All" (no filter). Every other entry is compared with Row.Status,
        /// used as a key into the RosterMap.Counts result, and appended to the "rm_f:" hit id.
        /// </summary>
        private static readonly string[] RmFilters = { "", "ok", "alt", "unclaimed", "pending", "conflict", "left" };
        /// <summary>
        /// Column widths line up with the nine header and cell entries. A 0 makes that last column
        /// fill what is left: left + width - cx - 10. The first eight add up to 822, so with width
        /// 900 the status column gets 900 - 842 = 58.
        /// </summary>
        private static readonly float[] RmColW = { 150f, 70f, 46f, 96f, 78f, 132f, 118f, 132f, 0f };

        // 名单对照页：游戏名单快照 vs 小程序花名册
        private void DrawRosterMap(Graphics g)
        {
            // Guild.Last is read under Guild.Lock. The reference comparison rebuilds the rows only
            // when a different package object has been published, not on every repaint. Reload
            // exceptions are swallowed so painting carries on.
            object pkg;
            lock (Guild.Lock) pkg = Guild.Last;
            if (!ReferenceEquals(pkg, _rmPkg))
            {
                try { RmReload(); } catch { }
            }

            // Content starts 100 px in from the left edge and keeps a 24 px right margin. Every
            // row, pill and header below is positioned from left and width.
            float left = 100f, width = W - left - 24f;
            var back = new RectangleF(left, 40f, 64f, 30f);
            Fill(g, back, 8f, Hov("rm_back") ? CCardHi : CCard);
            TxtBox(g, L.S("‹ 公会", "‹ Guild"), F(13f, true), CTxt, back, StringAlignment.Center);
            // The "rm_back" id is resolved in HandleRosterMapClick, which returns to the guild
            // page.
            Hit("rm_back", back);
            Txt(g, L.S("名单对照", "Roster map") + (_rmGName != "" ? "  ·  " + _rmGName : ""), F(22f, true), CTxt, left + 76f, 38f);
            // Without a mini-program roster in the package, only the officers-only hint is drawn.
            // No filters, header or rows appear.
            if (_rmMap == null)
            {
                TxtWrap(g, L.S("仅会长 / 官员可用：同步包里没有小程序花名册。用会长或官员的网站账号扫码登录更新器后再打开。", "Officers only: sign in with the guild leader's or an officer's account."),
                    F(14f, false), CFaint, new RectangleF(left, 100f, width, 60f));
                return;
            }

            long now = RosterMap.Now();
            // The snapshot line shows its time and member count, plus a "partial" marker whenever
            // Full is anything other than 1.
            string gameLine = _rmSnap == null
                ? L.S("游戏名单：还没有快照", "In-game roster: no snapshot yet")
                : L.S("游戏名单 ", "In-game roster ") + RmTime(_rmSnap.At) + "  ·  " + _rmSnap.Members.Count + L.S(" 人", "")
                  + (_rmSnap.Full == 1L ? "" : L.S("（没读全）", " (partial)"));
            // Each part of the mini-program line is appended only when its timestamp is positive
            // or its sync time has been set.
            string mapLine = L.S("小程序花名册 ", "Mini program roster ") + (_rmMap.At > 0L ? RmTime(_rmMap.At) : "—")
                + (_rmMap.RosterAt > 0L ? L.S("  ·  主站名单更新于 ", "  ·  server roster ") + RmTime(_rmMap.RosterAt) : "")
                + (_rmSyncAt != DateTime.MinValue ? L.S("  ·  同步于 ", "  ·  synced ") + _rmSyncAt.ToString("M/d HH:mm") : "");
            Txt(g, gameLine + "      " + mapLine, F(12f, false), CFaint, left, 78f);

            // The stale warning and the toast share the same 24 px slot at y = 98. The warning
            // takes precedence, so a toast becomes visible only while the snapshot is fresh.
            if (RosterMap.Stale(_rmSnap, now))
            {
                var warn = new RectangleF(left, 98f, width, 24f);
                Fill(g, warn, 6f, Color.FromArgb(60, 48, 22));
                TxtBox(g, (_rmSnap == null ? L.S("还没有游戏名单：", "No in-game roster: ") : L.S("游戏名单已超过 3 天：", "Roster is over 3 days old: "))
                    + L.S("会长 / 官员上线后输入 /reload 刷新名单（装了 GuildInsight 即可，更新器会立刻上传）", "log in with a leader / officer character and type /reload to refresh"),
                    F(12f, true), CGold, new RectangleF(warn.X + 10f, warn.Y, warn.Width - 20f, warn.Height), StringAlignment.Near);
            }
            else if (_rmToast != "")
            {
                TxtBox(g, _rmToast, F(12f, true), COk, new RectangleF(left, 98f, width, 24f), StringAlignment.Near);
            }

            var counts = RosterMap.Counts(_rmRows);
            float fx = left, fy = 128f;
            // Pills are laid out left to right. Each is its measured label width plus 16 px, with
            // a 6 px gap after it. The fill is chosen in the order selected, then hovered, then
            // normal.
            foreach (string m in RmFilters)
            {
                string label = (m == "" ? L.S("全部", "All") : RosterMap.StatusText(m)) + " " + (m == "" ? _rmRows.Count : counts[m]);
                float pw = WdBox(g, label, F(12f, true)) + 16f;
                var pill = new RectangleF(fx, fy, pw, 26f);
                bool sel = _rmFilter == m;
                Fill(g, pill, 13f, sel ? Color.FromArgb(70, 58, 26) : Hov("rm_f:" + m) ? CCardHi : CCard);
                // Label colour is gold when selected, plain text for "All", and otherwise the
                // colour of the pill's status.
                TxtBox(g, label, F(12f, true), sel ? CGold : m == "" ? CTxt : RmStatusColor(m), pill, StringAlignment.Center);
                Hit("rm_f:" + m, pill);
                fx += pw + 6f;
            }

            // The copy button is right-aligned on the same row as the filter pills.
            var copy = new RectangleF(left + width - 132f, fy, 132f, 26f);
            Fill(g, copy, 13f, Hov("rm_copy") ? Color.FromArgb(255, 205, 90) : CGold);
            TxtBox(g, L.S("复制认领提醒", "Copy reminder"), F(12f, true), Color.FromArgb(30, 22, 8), copy, StringAlignment.Center);
            Hit("rm_copy", copy);

            string[] heads =
            {
                L.S("游戏角色", "Character"), L.S("职业", "Class"), L.S("等级", "Lv"), L.S("会阶", "Rank"), L.S("最后在线", "Last on"),
                L.S("小程序成员", "Member"), L.S("手机", "Phone"), L.S("微信号", "WeChat"), L.S("状态", "Status")
            };
            // Headers use the same width rule as the row cells below, so the columns stay aligned.
            float hy = 168f, cx = left + 10f;
            for (int c = 0; c < heads.Length; c++)
            {
                float cw = RmColW[c] > 0f ? RmColW[c] : left + width - cx - 10f;
                TxtBox(g, heads[c], F(11f, true), CFaint, new RectangleF(cx, hy, cw, 20f), StringAlignment.Near);
                cx += cw;
            }
            using (var pen = new Pen(CLine)) g.DrawLine(pen, left, RM_TOP - 1f, left + width, RM_TOP - 1f);

            // HandleRosterMapClick builds this filtered list the same way. The index i embedded in
            // the phone and WeChat hit ids is only meaningful while the two filters match.
            List<RosterMap.Row> rows = _rmFilter == "" ? _rmRows : _rmRows.Where(r => r.Status == _rmFilter).ToList();
            var area = new RectangleF(left, RM_TOP, width, 470f);
            // Each row is 30 px tall. This height drives the scroll clamp in RosterMapWheel and
            // the scrollbar below.
            _rmContentH = rows.Count * 30f;
            if (rows.Count == 0)
            {
                // The missing-snapshot hint is shown unless the "left" filter is active; otherwise
                // an empty list just reads "nobody here".
                Txt(g, _rmSnap == null && _rmFilter != "left" ? L.S("没有游戏名单快照，先进游戏登录一次", "No roster snapshot yet") : L.S("这个状态下没有人", "Nobody here"),
                    F(13f, false), CFaint, left + 10f, RM_TOP + 12f);
            }

            // Rows are clipped to the list area so that rows scrolled part-way out do not paint
            // over the header. The previous clip is restored afterwards.
            Region oldClip = g.Clip;
            g.SetClip(area);
            // The loop starts at the first row that can be visible. With _rmScroll = 95, i starts
            // at 3 and ry = RM_TOP + 90 - 95 = RM_TOP - 5, so that row is clipped at the top. The
            // loop stops once a row starts below the area.
            for (int i = Math.Max(0, (int)(_rmScroll / 30f)); i < rows.Count; i++)
            {
                float ry = RM_TOP + i * 30f - _rmScroll;
                if (ry > area.Bottom) break;
                RosterMap.Row row = rows[i];
                // Even rows get a faint stripe.
                if (i % 2 == 0) Fill(g, new RectangleF(left, ry, width, 30f), 4f, Color.FromArgb(22, 24, 30));
                Color clsColor;
                if (!ClsColor.TryGetValue(row.Cls ?? "", out clsColor)) clsColor = CTxt;
                string[] cells =
                {
                    row.Char + (row.Realm != "" && _rmSnap != null && row.Realm != _rmSnap.GRealm ? "-" + row.Realm : ""),
                    RmClassName(row.Cls),
                    row.Lv >= 0L ? row.Lv.ToString() : "—",
                    row.Rank != "" ? row.Rank : "—",
                    RosterMap.LastOnlineText(row.LastOnlineDays),
                    row.Nick != "" ? row.Nick : "—",
                    row.Phone != "" ? row.Phone : "—",
                    row.Wx != "" ? row.Wx : "—",
                    RosterMap.StatusText(row.Status)
                };
                cx = left + 10f;
                for (int c = 0; c < cells.Length; c++)
                {
                    float cw = RmColW[c] > 0f ? RmColW[c] : left + width - cx - 10f;
                    var cell = new RectangleF(cx, ry, cw - 6f, 30f);
                    // The phone and WeChat columns (6 and 7) become clickable only when they hold
                    // a value. The key carries the row's index in the filtered list.
                    bool link = (c == 6 || c == 7) && cells[c] != "—";
                    string key = "rm_" + (c == 6 ? "ph" : "wx") + ":" + i;
                    Color color;
                    // Character names take their class colour, or the faint colour for members who
                    // left. The status column uses its status colour, links are blue and turn
                    // white on hover, and placeholders are faint.
                    if (c == 0) color = row.Status == "left" ? CFaint : clsColor;
                    else if (c == 8) color = RmStatusColor(row.Status);
                    else if (link) color = Hov(key) ? Color.White : CBlue;
                    else color = cells[c] == "—" ? CFaint : CTxt;
                    TxtBox(g, cells[c], F(12f, c == 0 || c == 8), color, cell, StringAlignment.Near);
                    if (link)
                    {
                        // The click target is clipped to the visible list area, so a half-hidden
                        // row cannot be clicked above or below it. A fully hidden row gets no
                        // target.
                        RectangleF vis = RectangleF.Intersect(cell, area);
                        if (vis.Height > 0f) Hit(key, vis);
                    }
                    cx += cw;
                }
            }
            g.Clip = oldClip;

            // The scrollbar appears only when content exceeds the 470 px area. Thumb height is
            // proportional, with a 30 px minimum. With 940 px of content, th = 470 * 470 / 940 =
            // 235, and at _rmScroll = 235 (half of the 470 maximum) the thumb sits 117.5 px down.
            if (_rmContentH > area.Height)
            {
                float th = Math.Max(30f, area.Height * area.Height / _rmContentH);
                float ty = area.Y + (area.Height - th) * (_rmScroll / (_rmContentH - area.Height));
                Fill(g, new RectangleF(left + width - 4f, ty, 4f, th), 2f, Color.FromArgb(70, 76, 88));
            }
        }

        /// <summary>
        /// Converts Unix seconds to local time as "M/d HH:mm". Zero or negative timestamps show
        /// "—".
        /// </summary>
        private static string RmTime(long ts)
        {
            if (ts <= 0L) return "—";
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(ts).ToLocalTime().ToString("M/d HH:mm");
        }

        /// <summary>
        /// Translates a class token into a localized name. Null or empty gives "—", and unknown
        /// tokens are shown unchanged.
        /// </summary>
        private static string RmClassName(string c)
        {
            switch (c ?? "")
            {
                case "WARRIOR": return L.S("战士", "Warrior");
                case "PALADIN": return L.S("圣骑士", "Paladin");
                case "HUNTER": return L.S("猎人", "Hunter");
                case "ROGUE": return L.S("潜行者", "Rogue");
                case "PRIEST": return L.S("牧师", "Priest");
                case "DEATHKNIGHT": return L.S("死亡骑士", "DK");
                case "SHAMAN": return L.S("萨满", "Shaman");
                case "MAGE": return L.S("法师", "Mage");
                case "WARLOCK": return L.S("术士", "Warlock");
                case "MONK": return L.S("武僧", "Monk");
                case "DRUID": return L.S("德鲁伊", "Druid");
                case "DEMONHUNTER": return L.S("恶魔猎手", "DH");
                case "EVOKER": return L.S("唤魔师", "Evoker");
                case "": return "—";
                default: return c;
            }
        }

        /// <summary>
        /// Returns false when another page is open, so the caller can route the wheel elsewhere. A
        /// positive delta scrolls up. The step is delta / _s * 0.6, clamped to [0, content height -
        /// 470], where 470 matches the list area height in DrawRosterMap.
        /// </summary>
        private bool RosterMapWheel(int delta)
        {
            if (_page != "rostermap") return false;
            float max = Math.Max(0f, _rmContentH - 470f);
            _rmScroll = Math.Max(0f, Math.Min(max, _rmScroll - delta / _s * 0.6f));
            Invalidate();
            return true;
        }

        private bool HandleRosterMapClick(string id)
        {
            // "g_rmap" is checked before the page test because it opens this page from the guild
            // page.
            if (id == "g_rmap")
            {
                OpenRosterMap();
                return true;
            }
            if (_page != "rostermap" || string.IsNullOrEmpty(id)) return false;
            if (id == "rm_back")
            {
                _page = "guild";
                Invalidate();
                return true;
            }
            if (id.StartsWith("rm_f:"))
            {
                // Switching filters resets scrolling because the row count and content height
                // change.
                _rmFilter = id.Substring(5);
                _rmScroll = 0f;
                Invalidate();
                return true;
            }
            if (id == "rm_copy")
            {
                // Clipboard failures are ignored, but the toast is still set.
                int unclaimed = RosterMap.Counts(_rmRows)["unclaimed"];
                try { Clipboard.SetText(RosterMap.ClaimReminder(unclaimed, _rmGName)); } catch { }
                _rmToast = L.S("认领提醒已复制，贴到公会微信群就行", "Reminder copied");
                Invalidate();
                return true;
            }
            // "rm_ph:" and "rm_wx:" are both 6 characters long, so Substring(6) is the row index.
            // An unparsable or out-of-range index is consumed without doing anything. An empty
            // value copies nothing and leaves the toast as it was.
            if (id.StartsWith("rm_ph:") || id.StartsWith("rm_wx:"))
            {
                List<RosterMap.Row> rows = _rmFilter == "" ? _rmRows : _rmRows.Where(r => r.Status == _rmFilter).ToList();
                int idx;
                if (!int.TryParse(id.Substring(6), out idx) || idx < 0 || idx >= rows.Count) return true;
                bool phone = id.StartsWith("rm_ph:");
                string value = phone ? rows[idx].Phone : rows[idx].Wx;
                if (value != "")
                {
                    try { Clipboard.SetText(value); } catch { }
                    _rmToast = (phone ? L.S("手机号", "Phone") : L.S("微信号", "WeChat ID")) + L.S("已复制：", " copied: ") + rows[idx].Char;
                }
                Invalidate();
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the environment variable names an existing file, its JSON is published as the guild
        /// package, with "game" defaulting to "forever". Parse errors are not caught here.
        /// Publishing under Guild.Lock hands DrawRosterMap a new reference, which triggers RmReload
        /// on its next paint.
        /// </summary>
        private void RmShotFixture()
        {
            string path = Environment.GetEnvironmentVariable("GI_UPDATER_RMAP_TEST");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var pkg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            string game = pkg.ContainsKey("game") ? Convert.ToString(pkg["game"]) : "forever";
            lock (Guild.Lock)
            {
                Guild.Last = pkg;
                Guild.LastAt = DateTime.Now;
                Guild.ShownGame = game;
            }
        }

        private bool SetupOverlayOn
        {
            // && binds tighter than ||: the overlay shows on the "setup" screenshot page, or
            // outside screenshot mode while setup has not been granted.
            get { return Program.ShotPage == "setup" || Program.Shot == null && !SetupGate.Granted(_app.Cfg); }
        }

        /// <summary>
        /// The hit list is cleared so that only overlay targets exist, and the whole window is
        /// dimmed. "setup_bg" covers the entire window, and since HandleSetupClick consumes every
        /// id it does not list, clicks on the card or the background do not reach the page beneath.
        /// </summary>
        private void DrawSetupOverlay(Graphics g)
        {
            _hit.Clear();
            using (var dim = new SolidBrush(Color.FromArgb(200, 8, 9, 12)))
                g.FillRectangle(dim, 0, 0, W, H);

            var card = new RectangleF(280f, 150f, 520f, 380f);
            Fill(g, card, 16f, CCard);
            Stroke(g, card, 16f, Color.FromArgb(109, 90, 34));
            float x = card.X + 32f;
            float w = card.Width - 64f;
            float y = card.Y + 30f;
            // The logo is optional; the title text keeps its position either way.
            if (Program.Logo != null) g.DrawImage(Program.Logo, x, y, 44f, 44f);
            Txt(g, L.S("欢迎使用 ObvoRia 插件更新器", "Welcome to ObvoRia Updater"), F(18f, true), CTxt, x + 58f, y + 2f);
            Txt(g, L.S("免费 · 自动保持插件为最新版", "Free · keeps your addons up to date"), F(12f, false), CFaint, x + 58f, y + 30f);
            y += 72f;

            string[] points =
            {
                L.S("· 自动找到魔兽目录，安装 / 更新你勾选的插件", "· Finds your WoW folder and installs / updates the addons you pick"),
                L.S("· 插件发新版后几分钟内自动装好，不用手动下载", "· New versions install within minutes, no manual downloads"),
                L.S("· 随时可以在「设置 → 卸载更新器」或系统「应用和功能」里卸载", "· Uninstall any time in Settings or Windows \"Apps & features\"")
            };
            foreach (string p in points)
            {
                TxtBox(g, p, F(12.5f, false), Color.FromArgb(207, 211, 218), new RectangleF(x, y, w, 22f), StringAlignment.Near);
                y += 28f;
            }
            y += 14f;

            // The click target spans both the checkbox and its label.
            var autoRow = new RectangleF(x, y, w, 28f);
            var box = new RectangleF(x, y + 4f, 20f, 20f);
            bool auto = _app.Cfg.AutoStart;
            Fill(g, box, 4f, auto ? CGold : Color.FromArgb(28, 31, 38));
            Stroke(g, box, 4f, auto ? CGold : Color.FromArgb(88, 93, 104));
            if (auto) TxtBox(g, "✓", F(12f, true), Color.FromArgb(28, 22, 8), box, StringAlignment.Center);
            TxtBox(g, L.S("开机后在后台自动更新（推荐）", "Update automatically in the background at startup (recommended)"), F(12.5f, false),
                Hov("setup_auto") ? Color.White : CTxt, new RectangleF(x + 30f, y, w - 30f, 28f), StringAlignment.Near);
            y += 44f;

            // The button is anchored to the card's bottom edge, not to the running y position.
            var go = new RectangleF(x, card.Bottom - 74f, w, 46f);
            Fill(g, go, 10f, Hov("setup_go") ? Color.FromArgb(255, 210, 100) : CGold);
            TxtBox(g, L.S("开始使用", "Get started"), F(16f, true), Color.FromArgb(28, 22, 8), go, StringAlignment.Center);
            Hit("setup_go", go);
            Hit("setup_auto", autoRow);
            Hit("setup_card", card);
            DrawTitleButtons(g);
            Hit("setup_bg", new RectangleF(0f, 0f, W, H));
        }

        /// <summary>
        /// Returns false only when the overlay is off, or for the close, min and lang window
        /// controls, so those keep working. The auto-start toggle is saved immediately. "setup_go"
        /// grants setup only outside screenshot mode, so in screenshot mode the overlay stays up.
        /// </summary>
        private bool HandleSetupClick(string id)
        {
            if (!SetupOverlayOn) return false;
            switch (id)
            {
                case "setup_auto":
                    _app.Cfg.AutoStart = !_app.Cfg.AutoStart;
                    _app.Cfg.Save();
                    Invalidate();
                    return true;
                case "setup_go":
                    if (Program.Shot == null) SetupGate.Grant(_app.Cfg);
                    Invalidate();
                    return true;
                case "close":
                case "min":
                case "lang":
                    return false;
            }
            return true;
        }

        private void OnLauncherShown(object sender, EventArgs e)
        {
            // A check runs on first show only if none is running and no previous result exists.
            if (!_app.Busy && _app.Last == null) _app.CheckNow(true, "open");
            EnsureNews(false);
        }

        /// <summary>
        /// Only a user-initiated close is intercepted; other close reasons proceed unchanged. With
        /// AutoStart on, the close is cancelled and the window just hides. Otherwise everything
        /// exits.
        /// </summary>
        private void OnLauncherClosing(object sender, FormClosingEventArgs e)
        {
            Log.Write("关闭窗口 reason=" + e.CloseReason + " autoStart=" + (_app.Cfg.AutoStart ? 1 : 0));
            if (e.CloseReason != CloseReason.UserClosing) return;
            if (_app.Cfg.AutoStart)
            {
                e.Cancel = true;
                Hide();
                _app.OnWindowHidden();
                return;
            }
            _app.ExitAll();
        }

        /// <summary>
        /// Stores an expiry in UTC ticks, 30 days ahead, in a file in the data directory. Hidden()
        /// is true only while now is before that stored value. A missing, unreadable or unparsable
        /// file counts as not hidden, and write errors are ignored.
        /// </summary>
        public static class ProgressHide
        {
            private static string PathOf
            {
                get { return Path.Combine(AppInfo.DataDir, "progresshide.txt"); }
            }

            public static bool Hidden()
            {
                try
                {
                    long until;
                    return File.Exists(PathOf) && long.TryParse(File.ReadAllText(PathOf).Trim(), out until) && DateTime.UtcNow.Ticks < until;
                }
                catch
                {
                    return false;
                }
            }

            public static void Hide()
            {
                try { File.WriteAllText(PathOf, DateTime.UtcNow.AddDays(30).Ticks.ToString()); } catch { }
            }
        }

        /// <summary>
        /// The file holds "paid", an expiry in UTC ticks, or nothing. A read failure is treated as
        /// "paid", which suppresses the prompt. Allowed() is false when paid, true once a stored
        /// expiry has passed, and true for an empty or unrecognized value. Shown() defers the
        /// prompt by 3 days, and Paid() suppresses it permanently.
        /// </summary>
        public static class TipCta
        {
            private static string PathOf
            {
                get { return Path.Combine(AppInfo.DataDir, "tipcta.txt"); }
            }

            private static string Read()
            {
                try { return File.Exists(PathOf) ? File.ReadAllText(PathOf).Trim() : ""; }
                catch { return "paid"; }
            }

            public static bool Allowed()
            {
                string v = Read();
                if (v == "paid") return false;
                long until;
                if (long.TryParse(v, out until)) return DateTime.UtcNow.Ticks >= until;
                return true;
            }

            public static void Shown()
            {
                try { File.WriteAllText(PathOf, DateTime.UtcNow.AddDays(3).Ticks.ToString()); } catch { }
            }

            public static void Paid()
            {
                try { File.WriteAllText(PathOf, "paid"); } catch { }
            }

            public static bool IsPaid()
            {
                return Read() == "paid";
            }
        }
    }

    /// <summary>
    /// Helpers for reading untyped JSON objects as Dictionary&lt;string, object&gt;. Missing keys,
    /// null values or non-dictionary input never throw and yield defaults instead.
    /// </summary>
    public class CommunityData
    {
        public Dictionary<string, object> Raw;
        public string Host;

        /// <summary>
        /// Returns "" for non-dictionary input, a missing key or a null value; anything else goes
        /// through Convert.ToString.
        /// </summary>
        public static string S(object d, string k)
        {
            var m = d as Dictionary<string, object>;
            object v;
            if (m == null || !m.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v);
        }
        /// <summary>
        /// Parses the S() text with the invariant culture, so "12.5" becomes 12.5 whatever the
        /// system locale. An empty or unparsable value gives 0.
        /// </summary>
        public static double N(object d, string k)
        {
            double x;
            return double.TryParse(S(d, k), NumberStyles.Any,
                CultureInfo.InvariantCulture, out x) ? x : 0;
        }
        /// <summary>
        /// Always returns a list, never null. The value is passed through Json.AsArray, and only
        /// elements that are dictionaries are kept; others are skipped.
        /// </summary>
        public static List<Dictionary<string, object>> Arr(object d, string k)
        {
            var r = new List<Dictionary<string, object>>();
            var m = d as Dictionary<string, object>;
            object v;
            if (m == null || !m.TryGetValue(k, out v) || v == null) return r;
            foreach (var it in Json.AsArray(v)) { var x = it as Dictionary<string, object>; if (x != null) r.Add(x); }
            return r;
        }
        /// <summary>
        /// Returns the raw value without conversion, or null for a missing key or non-dictionary
        /// input.
        /// </summary>
        public static object Obj(object d, string k)
        {
            var m = d as Dictionary<string, object>;
            object v;
            return m != null && m.TryGetValue(k, out v) ? v : null;
        }
    }
}
