/*
 * Draws the launcher's player community page, and the small support line on the home page.
 * DrawCommunity paints a fixed header, then shows a loading or error line until _cm exists. After
 * that it hands _cm.Raw as d to DrawThanksCard, two DrawListCard calls and DrawJoinBar, each
 * laying out inside its own rectangle and reading fields through CommunityData.N, S, Obj and Arr.
 * Clickable areas pass a string id to Hit, and the same id is checked with Hov to pick hover
 * colours, so the two calls must use matching ids. HomeTipWidth uses the same width formula as
 * DrawHomeTip, so callers can reserve exactly the space the tip will take.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DalvoVel
{
    internal partial class Launcher : Form
    {
        // —— 玩家社区 ——
        void DrawCommunity(Graphics g)
        {
            // EnsureCommunity is called on every paint while _cmErr is null. Once an error has
            // been recorded, painting no longer calls it, and the error text below stays on
            // screen.
            if (_cmErr == null) EnsureCommunity(false, true);
            // The layout is fixed-width: with x = 100, W = 1080 - 100 - 24 = 956, and every card
            // below is sized from these two values.
            float x = 100, W = 1080 - x - 24;
            var hero = new RectangleF(x, 20, W, 76);
            using (var p = Round(hero, 14))
            using (var b = new LinearGradientBrush(hero, Color.FromArgb(48, 37, 18), Color.FromArgb(20, 23, 31), 12))
                g.FillPath(b, p);
            Stroke(g, hero, 14, Color.FromArgb(70, 214, 169, 68));
            // The faint ellipse is placed partly above and to the right of the hero rectangle, so
            // only part of its glow falls on the banner.
            using (var dot = new SolidBrush(Color.FromArgb(18, 255, 205, 90))) g.FillEllipse(dot, hero.Right - 260, hero.Y - 90, 330, 230);
            Fill(g, new RectangleF(x + 18, 31, 164, 18), 9, Color.FromArgb(34, 240, 190, 70));
            TxtBox(g, "OBVORIA  ·  COMMUNITY", F(9.5f, true), CGold, new RectangleF(x + 28, 31, 144, 18), StringAlignment.Center);
            Txt(g, L.S("玩家社区", "Player community"), F(23f, true), CTxt, x + 20, 55);
            Txt(g, L.S("感谢每一份支持，也让每一次招募与求助都更快被看见", "Built by players — support, recruiting and help in one place"), F(11.5f, false), Color.FromArgb(194, 199, 210), x + 154, 62);
            // This is requested on every paint. The callback goes through BeginInvoke to repaint
            // on the UI thread, and only while the community page is still showing. The empty
            // catch swallows the exception BeginInvoke throws when the form's handle is gone.
            BrandStats.EnsureAsync(() =>
            {
                try { BeginInvoke(new Action(() => { if (_page == "community") Invalidate(); })); } catch { }
            });
            TxtBox(g, BrandStats.Slogan, F(10.5f, false), Color.FromArgb(222, 196, 130),
                new RectangleF(hero.Right - 480, hero.Y + 8, 456, 22), StringAlignment.Far);
            TxtBox(g, L.S("玩家共建  ·  永久免费", "PLAYER-BUILT  ·  ALWAYS FREE"), F(10.5f, true), CGold, new RectangleF(hero.Right - 250, hero.Y + 36, 226, 30), StringAlignment.Far);
            if (_cm == null)
            {
                // With no data yet, this shows the error message with _cmErr appended if one was
                // recorded, otherwise a loading line, and returns before any card is drawn.
                TxtBox(g, _cmErr != null ? L.S("连不上服务器，稍后再试 · ", "Can't reach the server, try again later · ") + _cmErr : L.S("正在加载社区数据…", "Loading community…"), F(14, false), _cmErr != null ? CBad : CFaint, new RectangleF(x + 4, 120, W, 30), StringAlignment.Near);
                return;
            }
            object d = _cm.Raw;
            // The content area runs from 110 to 680 - 54 - 36 = 590, leaving 480 px for the cards.
            float top = 110, bottom = 680, barH = 54;
            // Worked example: leftW = 956 * 0.575 ≈ 549.7 and rightW = 956 - 549.7 - 12 ≈ 394.3,
            // with a 12 px gutter between the columns.
            float leftW = W * 0.575f, rightW = W - leftW - 12f;
            float contentTop = top, contentBottom = bottom - barH - 36;
            DrawThanksCard(g, d, new RectangleF(x, contentTop, leftW, contentBottom - contentTop));
            // The guild card gets 62% of the right column but never less than 270 px. Here 480 *
            // 0.62 = 297.6, which leaves 480 - 297.6 - 12 = 170.4 px for the vault card.
            float gh = Math.Max(270, (contentBottom - contentTop) * 0.62f);
            DrawListCard(g, d, "guilds", "guild", L.S("公会招募", "Guild recruiting"), L.S("发布 ›", "Post ›"), "cm_guild_all", L.S("还没有公会在招人 —— 发布第一条，让全服看到你的公会", "No guilds recruiting yet - be the first to post"), new RectangleF(x + leftW + 12, contentTop, rightW, gh));
            DrawListCard(g, d, "vault", "vault", L.S("低保求助", "Great Vault help"), L.S("去帮忙 ›", "Help out ›"), "cm_vault_all", L.S("现在没人求助 —— 游戏里 /gi 宝库 → 一键发求助", "No open requests - in game: /gi → Vault → ask for help"), new RectangleF(x + leftW + 12, contentTop + gh + 12, rightW, contentBottom - contentTop - gh - 12));
            // The bar's top is 680 - 54 - 24 = 602, which leaves 12 px below the content bottom of
            // 590.
            DrawJoinBar(g, d, new RectangleF(x, bottom - barH - 24, W, barH));
        }

        // 左卡：守护与感谢
        void DrawThanksCard(Graphics g, object d, RectangleF c)
        {
            // Draws the left card: supporter count, coverage progress, cost breakdown, one quote,
            // supporter chips and the tip button, stacked by advancing y.
            CommunityCard(g, c, CGold, true);
            float x = c.X + 22, y = c.Y + 18, cw = c.Width - 44;
            WowIcon(g, "heart", new RectangleF(x, y - 1, 27, 27));
            Txt(g, L.S("感谢墙", "Thank-you wall"), F(16f, true), CTxt, x + 37, y);
            Txt(g, L.S("守护 ObvoRia 的玩家", "Players who keep ObvoRia alive"), F(9.5f, true), Color.FromArgb(171, 141, 74), x + 37, y + 22);
            // people comes from the "people" number, truncated to int, and feeds the "All N" link,
            // the sentence and the "and N more" tail.
            int people = (int)CommunityData.N(d, "people");
            string morePx = L.S("全部 " + people + " 位 ›", "All " + people + " ›");
            float mw2 = Wd(g, morePx, F(12, false));
            // The link rectangle is sized from the measured text width plus 24 px of padding and
            // right-aligned 22 px in from the card edge, so it grows leftward with the number.
            var morePxR = new RectangleF(c.Right - 22 - mw2 - 24, y + 2, mw2 + 24, 20);
            TxtBox(g, morePx, F(12, false), Hov("cm_sup_all") ? Color.White : CGold, morePxR, StringAlignment.Far);
            Hit("cm_sup_all", morePxR);
            y += 45;
            TxtWrap(g, L.S("ObvoRia 没有广告，不收会员费。", "ObvoRia has no ads and no subscription."), F(19f, true), CTxt, new RectangleF(x, y, cw, 27));
            y += 26;
            string seg1 = L.S("它能每周更新、一直免费，", "It stays free and updated every week "), seg2 = L.S("全靠这 " + people + " 位玩家。", "thanks to these " + people + " players.");
            Txt(g, seg1, F(19f, true), CTxt, x, y);
            // seg2 starts 2 px after the measured width of seg1, so the gold part continues the
            // same line as the white part.
            Txt(g, seg2, F(19f, true), CGold, x + Wd(g, seg1, F(19f, true)) + 2, y);
            y += 32;
            TxtWrap(g, L.S("你刷到的每一件 BiS、每一次低保推荐、每一条循环提示，背后都是他们在替所有人付服务器和数据的钱。谢谢你们 —— 你们是这个插件还活着的原因。", "Every BiS pick, every Vault recommendation, every rotation hint you see - they are the ones paying the servers and data for everyone. Thank you. You are why this addon is still alive."), F(12.5f, false), Color.FromArgb(207, 211, 218), new RectangleF(x, y, cw, 40));
            y += 46;
            object goal = CommunityData.Obj(d, "goal");
            double pct = CommunityData.N(goal, "pct"), server = CommunityData.N(goal, "server"), llm = CommunityData.N(goal, "llm");
            Txt(g, L.S("本周运营费", "This week's running costs"), F(12.5f, false), CTxt, x, y);
            string vText = L.S("已覆盖 " + Math.Round(pct) + "%", Math.Round(pct) + "% covered");
            TxtBox(g, vText, F(16f, true), CGold, new RectangleF(x, y - 4, cw, 24), StringAlignment.Far);
            y += 22;
            var bar = new RectangleF(x, y, cw, 10);
            Fill(g, bar, 5, Color.FromArgb(38, 42, 51));
            // Server share is clamped to 100, and the second segment gets at most what is left.
            // Example with cw = 500, server = 70, llm = 50: wServer = 350, and wLlm = 500 *
            // min(30, 50) / 100 = 150, so the bar never overfills.
            float wServer = (float)(cw * Math.Min(100, server) / 100), wLlm = (float)(cw * Math.Min(100 - Math.Min(100, server), llm) / 100);
            // Segments of 1 px or less are skipped. The server segment is drawn at least 10 px
            // wide so its radius-5 rounded ends have room.
            if (wServer > 1) Fill(g, new RectangleF(x, y, Math.Max(wServer, 10), 10), 5, CGold);
            // The second segment starts where the server segment's real width ends, not at its 10
            // px drawn minimum.
            if (wLlm > 1) Fill(g, new RectangleF(x + wServer, y, wLlm, 10), 5, Color.FromArgb(167, 139, 250));
            Stroke(g, bar, 5, Color.FromArgb(46, 240, 190, 70));
            y += 16;
            // Uses the rounded percentage so it agrees with the label: pct 87.4 shows "87%
            // covered" and "13% to go". At 100% or more, the fully-covered message is shown
            // instead.
            double missing = Math.Max(0, 100 - Math.Round(pct));
            TxtBox(g, missing > 0 ? L.S("还差 " + missing + "%，这周就能让所有人继续免费用下去 · 每周四 0 点刷新", missing + "% to go and everyone keeps it free this week · resets Thursday") : L.S("本周的服务器和 AI 费用已经有人替大家付了 🎉", "This week's servers and AI are fully covered 🎉"), F(11.5f, false), CFaint, new RectangleF(x, y, cw, 18), StringAlignment.Near);
            // 钱花在哪（透明度段）+ 网站会员
            y += 20;
            object opex = CommunityData.Obj(d, "opex");
            double opServer = CommunityData.N(opex, "server"), opAi = CommunityData.N(opex, "ai"), opCert = CommunityData.N(opex, "cert");
            // The breakdown line appears only when the server or AI share is positive. A
            // certificate share on its own does not show it.
            if (opServer > 0 || opAi > 0)
            {
                string opText = L.S("钱花在哪：服务器 " + Math.Round(opServer) + "% · AI 与数据接口 " + Math.Round(opAi) + "% · 代码签名证书 " + Math.Round(opCert) + "% ›", "Where it goes: servers " + Math.Round(opServer) + "% · AI and data API " + Math.Round(opAi) + "% · code-signing cert " + Math.Round(opCert) + "% >");
                var opRect = new RectangleF(x, y, cw, 18);
                Txt(g, opText, F(11.5f, false), Hov("cm_opex") ? Color.White : CFaint, x, y); Hit("cm_opex", opRect);
                y += 20;
            }
            var memberRect = new RectangleF(x, y, cw, 20);
            Txt(g, L.S("网站会员 · 全端去广告、白皮书先看 ›", "Membership · ad-free site and early whitepapers >"), F(11.5f, false), Hov("cm_member") ? Color.White : CGold, x, y); Hit("cm_member", memberRect);
            y += 26;
            var quotes = CommunityData.Arr(d, "quotes");
            if (quotes.Count > 0)
            {
                // _quoteIdx is taken modulo the quote count, so one quote is shown. The Count > 0
                // check above avoids a modulo by zero.
                var q = quotes[_quoteIdx % quotes.Count];
                var qr = new RectangleF(x, y, cw, 50);
                Fill(g, qr, 9, Color.FromArgb(27, 240, 190, 70)); Stroke(g, qr, 9, Color.FromArgb(42, 240, 190, 70));
                Fill(g, new RectangleF(x, y, 3, 50), 1.5f, CGold);
                TxtBox(g, "「" + CommunityData.S(q, "m") + "」", F(13f, false), CTxt, new RectangleF(x + 12, y + 5, cw - 20, 22), StringAlignment.Near);
                // The " · role" suffix is added only when the quote has a non-empty "r" value.
                string meta = "—— " + CommunityData.S(q, "n") + (CommunityData.S(q, "r") != "" ? " · " + CommunityData.S(q, "r") : "");
                TxtBox(g, meta, F(11.5f, false), Cls(CommunityData.S(q, "c")), new RectangleF(x + 12, y + 27, cw - 20, 18), StringAlignment.Near);
                y += 58;
            }
            Txt(g, L.S("支持者", "Supporters"), F(10.5f, true), CFaint, x, y);
            y += 19;
            // Chips flow left to right in rows 27 px apart, starting under the "Supporters" label.
            float cx = x, cy = y, rh = 27;
            int drawn = 0;
            foreach (var sup in CommunityData.Arr(d, "supporters"))
            {
                string n = CommunityData.S(sup, "n"), role = CommunityData.S(sup, "r");
                bool guard = CommunityData.N(sup, "g") > 0;
                // chipW adds 17 px for the guard icon, the name width, the role width plus a 5 px
                // gap when there is a role, and 18 px of padding. Example: guard, name 60, role 30
                // gives 17 + 60 + 35 + 18 = 130.
                float nw = Wd(g, n, F(11.5f, true)), rw = role != "" ? Wd(g, role, F(10.5f, false)) + 5f : 0, chipW = (guard ? 17 : 0) + nw + rw + 18;
                // A chip that would cross the right edge moves to a new row. A chip wider than the
                // whole row still starts at x and overflows.
                if (cx + chipW > x + cw) { cx = x; cy += rh; }
                // Drawing stops once a row would begin below c.Bottom - 84, keeping room for the
                // tail text and the tip button at c.Bottom - 54.
                if (cy > c.Bottom - 84) break;
                var chip = new RectangleF(cx, cy, chipW, 22);
                Fill(g, chip, 11, guard ? Color.FromArgb(38, 240, 190, 70) : Color.FromArgb(24, 255, 255, 255));
                if (guard) Stroke(g, chip, 11, Color.FromArgb(70, 240, 190, 70));
                float tx = cx + 9;
                if (guard) { WowIcon(g, "guard", new RectangleF(tx, cy + 4, 14, 14)); tx += 17; }
                Txt(g, n, F(11.5f, true), Cls(CommunityData.S(sup, "c")), tx, cy + 2);
                tx += nw + 3;
                if (role != "") Txt(g, role, F(10.5f, false), CFaint, tx, cy + 3);
                cx += chipW + 6; drawn++;
            }
            // The tail counts the supporters not drawn as chips, so it is shown when the list was
            // cut short or when people exceeds the array length, and only if the last row still
            // fits.
            if (people > drawn && cy <= c.Bottom - 84)
            {
                string tail = L.S("…以及另外 " + (people - drawn) + " 位", "…and " + (people - drawn) + " more");
                // The tail wraps to a new row when it would not fit after the last chip.
                if (cx + Wd(g, tail, F(11.5f, false)) > x + cw) { cx = x; cy += rh; }
                Txt(g, tail, F(11.5f, false), CFaint, cx + 4, cy + 3);
            }
            float tipY = c.Bottom - 54;
            string tipLabel = L.S("微信扫码 · 我也来撑一把", "Chip in");
            // The button is narrower in English because its label is much shorter there.
            var tipRect = new RectangleF(x, tipY, L.En ? 150 : 238, 38);
            using (var tp = Round(tipRect, 10))
            using (var tb = new LinearGradientBrush(tipRect, Hov("tip_open") ? Color.FromArgb(255, 224, 135) : Color.FromArgb(255, 202, 78), Color.FromArgb(222, 158, 42), 90f))
            {
                g.FillPath(tb, tp); Stroke(g, tipRect, 10, Color.FromArgb(180, 255, 226, 145));
                WowIcon(g, "heart", new RectangleF(tipRect.X + 14, tipRect.Y + 10, 18, 18));
                TxtBox(g, tipLabel, F(14f, true), Color.FromArgb(28, 22, 8), new RectangleF(tipRect.X + 36, tipRect.Y, tipRect.Width - 40, tipRect.Height), StringAlignment.Center);
                Hit("tip_open", tipRect);
            }
        }

        // 右上 / 右下两张列表卡：公会招募 / 低保求助
        void DrawListCard(Graphics g, object d, string key, string icon, string title, string more, string moreId, string empty, RectangleF c)
        {
            // The vault card uses a warm accent and every other key a blue one. The accent tints
            // the edge stripe and the rows.
            var accent = key == "vault" ? Color.FromArgb(210, 112, 93) : Color.FromArgb(91, 154, 225);
            CommunityCard(g, c, accent, false);
            Fill(g, new RectangleF(c.X + 1, c.Y + 18, 3, 34), 1.5f, accent);
            float x = c.X + 18, y = c.Y + 15, cw = c.Width - 36;
            object sec = CommunityData.Obj(d, key);
            WowIcon(g, icon, new RectangleF(x, y, 20, 20));
            Txt(g, title, F(14.5f, true), CTxt, x + 28, y);
            string badge = CommunityData.S(sec, "badge");
            if (badge != "")
            {
                // The badge pill sits 8 px after the measured title, and is 14 px wider than its
                // text.
                float bw = Wd(g, badge, F(10.5f, true)) + 14, bx = x + 28 + Wd(g, title, F(14.5f, true)) + 8;
                var br = new RectangleF(bx, y + 1, bw, 18);
                Fill(g, br, 9, key == "vault" ? Color.FromArgb(40, 236, 112, 100) : Color.FromArgb(40, 96, 160, 240));
                TxtBox(g, badge, F(10.5f, true), key == "vault" ? CBad : CBlue, br, StringAlignment.Center);
            }
            float mw = Wd(g, more, F(12f, false));
            var moreRect = new RectangleF(c.Right - 16 - mw - 24, y + 1, mw + 24, 20);
            TxtBox(g, more, F(12f, false), Hov(moreId) ? Color.White : CGold, moreRect, StringAlignment.Far);
            Hit(moreId, moreRect);
            y += 32;
            var items = CommunityData.Arr(sec, "items");
            // Guilds use a grouped layout and return early, so the empty text, generic rows and
            // invite line below run only for other keys.
            if (key == "guilds")
            {
                // 招募按正式服 / 无限服分组
                object counts = CommunityData.Obj(sec, "counts");
                // total is the "total" field when S returns a non-empty string for it, otherwise
                // the number of items received. It only gates the hint line further down.
                float cardBottom = c.Bottom - 34; int total = CommunityData.S(sec, "total") != "" ? (int)CommunityData.N(sec, "total") : items.Count;
                // Groups are always drawn in this order: retail first, then forever.
                foreach (string gm in new[] { "retail", "forever" })
                {
                    string name = gm == "retail" ? L.S("正式服", "Retail") : L.S("无限服", "Forever");
                    // Without a "counts" object, retail is credited with all items and forever
                    // with none.
                    int cnt = counts != null ? (int)CommunityData.N(counts, gm) : (gm == "retail" ? items.Count : 0);
                    var gc = gm == "retail" ? CBlue : CGold;
                    var tag = new RectangleF(x, y, Wd(g, name, F(10.5f, true)) + 30, 18);
                    Fill(g, tag, 9, Color.FromArgb(34, gc)); TxtBox(g, name + " " + cnt, F(10.5f, true), gc, tag, StringAlignment.Center);
                    y += 23;
                    bool any = false; int shown = 0;
                    for (int i = 0; i < items.Count; i++)
                    {
                        // An item with no "game" value counts as retail.
                        var item = items[i]; string ig = CommunityData.S(item, "game"); if (ig == "") ig = "retail";
                        // any is set before the height check, so a group whose items exist but
                        // don't fit does not show "No listings yet".
                        if (ig != gm) continue; any = true;
                        // The break ends only this group. The next group's tag is still drawn at
                        // the current y.
                        if (y + 25 > cardBottom) break;
                        // The id uses the index in the full items list, so ids stay unique across
                        // both groups.
                        var rr = new RectangleF(x - 6, y - 3, cw + 12, 25); string hid = "cm_guilds_" + i;
                        Fill(g, rr, 6, Hov(hid) ? Color.FromArgb(30, gc) : Color.FromArgb(10, gc));
                        string a1 = CommunityData.S(item, "t"), a2 = CommunityData.S(item, "s"), tg = CommunityData.S(item, "tag");
                        float wName = Wd(g, a1, F(12f, true)), tagW = tg != "" ? Wd(g, tg, F(10f, true)) + 14 : 0;
                        Txt(g, a1, F(12f, true), CTxt, x, y);
                        // The subtitle box is what remains after the name, a 7 px gap and the tag
                        // width, so long subtitles are confined to it.
                        TxtBox(g, a2, F(10.5f, false), CFaint, new RectangleF(x + wName + 7, y + 1, cw - wName - tagW - 13, 17), StringAlignment.Near);
                        if (tg != "")
                        {
                            var tr = new RectangleF(x + cw - tagW, y, tagW, 17);
                            Fill(g, tr, 8, Color.FromArgb(34, gc)); TxtBox(g, tg, F(10f, true), gc, tr, StringAlignment.Center);
                        }
                        Hit(hid, rr); y += 27; shown++;
                    }
                    if (!any) { Txt(g, L.S("暂无招募", "No listings yet"), F(10.5f, false), CFaint, x + 4, y); y += 24; }
                    // This is the group count minus rows actually drawn. Example: counts.retail =
                    // 12 with 5 rows shown gives "View 7 more Retail guilds".
                    int restOfGroup = Math.Max(0, cnt - shown);
                    // The more link needs 23 px above c.Bottom - 4. Otherwise it is skipped
                    // silently.
                    if (restOfGroup > 0 && y + 23 <= c.Bottom - 4)
                    {
                        string ggn = gm == "retail" ? L.S("正式服", "Retail") : L.S("无限服", "Forever");
                        string moreGuild = L.S("查看更多 " + restOfGroup + " 个" + ggn + "公会 ›", "View " + restOfGroup + " more " + ggn + " guilds ›");
                        string hid = "cm_guild_more_" + gm;
                        var mr = new RectangleF(x - 6, y - 2, cw + 12, 23);
                        if (Hov(hid)) Fill(g, mr, 6, Color.FromArgb(28, 255, 255, 255));
                        TxtBox(g, moreGuild, F(11.5f, true), Hov(hid) ? Color.White : CGold, new RectangleF(x, y, cw, 19), StringAlignment.Near);
                        Hit(hid, mr);
                        y += 26;
                    }
                    y += 3;
                }
                // The hint appears only if there is at least one guild overall and 23 px of room
                // remain.
                if (y + 23 <= c.Bottom - 4 && total > 0)
                {
                    string glabel = L.S("点击公会条目查看详情", "Click a guild to view details");
                    Txt(g, glabel, F(10.5f, false), CFaint, x + 4, y);
                    y += 19;
                }
                // The post link uses the moreId + "_inv" id, the same id the invite row uses in
                // the generic branch.
                if (y + 22 <= c.Bottom - 4)
                {
                    var ar = new RectangleF(x - 6, y - 2, cw + 12, 23);
                    if (Hov(moreId + "_inv")) Fill(g, ar, 6, Color.FromArgb(28, 255, 255, 255));
                    TxtBox(g, L.S("＋ 发布公会招募", "+ Post your guild"), F(11.5f, false), Hov(moreId + "_inv") ? Color.White : CGold, new RectangleF(x, y, cw, 19), StringAlignment.Near);
                    Hit(moreId + "_inv", ar);
                }
                return;
            }
            // With no items, the wrapped empty message replaces the rows and the invite line is
            // not drawn.
            if (items.Count == 0)
            {
                TxtWrap(g, empty, F(12.5f, false), CFaint, new RectangleF(x, y + 4, cw, 60));
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                // A row is drawn only if its 26 px fit above c.Bottom - 6. Later items are
                // dropped.
                if (y + 26 > c.Bottom - 6) break;
                var item = items[i];
                // Row ids look like "cm_vault_0", using the section key and the item index.
                var rr = new RectangleF(x - 6, y - 3, cw + 12, 26); string hid = "cm_" + key + "_" + i;
                Fill(g, rr, 6, Hov(hid) ? Color.FromArgb(34, accent) : Color.FromArgb(11, accent));
                string a1 = CommunityData.S(item, "t"), a2 = CommunityData.S(item, "s"), tag = CommunityData.S(item, "tag");
                float wName = Wd(g, a1, F(12.5f, true));
                // The title uses the "c" value through Cls when present, otherwise the default
                // text colour.
                Txt(g, a1, F(12.5f, true), CommunityData.S(item, "c") != "" ? Cls(CommunityData.S(item, "c")) : CTxt, x, y);
                float tagW = tag != "" ? Wd(g, tag, F(10.5f, true)) + 14 : 0;
                // The subtitle width subtracts the name, an 8 px gap, the tag width and 6 px more,
                // so it ends before the tag.
                TxtBox(g, a2, F(11.5f, false), CFaint, new RectangleF(x + wName + 8, y + 1, cw - wName - 8 - tagW - 6, 18), StringAlignment.Near);
                if (tag != "")
                {
                    var tr = new RectangleF(x + cw - tagW, y, tagW, 18); Fill(g, tr, 9, Color.FromArgb(40, 240, 190, 70));
                    TxtBox(g, tag, F(10.5f, true), CGold, tr, StringAlignment.Center);
                }
                Hit(hid, rr); y += 28;
            }
            // The invite row appears only when there are fewer than 3 items and it still fits.
            if (items.Count < 3 && y + 26 <= c.Bottom - 6)
            {
                string invite = key == "guilds" ? L.S("＋ 发布你的公会招募 · WCL 自动读进度", "+ Post your guild · progress auto-read from WCL") : L.S("＋ 游戏里 /gi 宝库 → 一键发求助", "+ In game: /gi → Vault → ask for help");
                var ir = new RectangleF(x - 6, y - 3, cw + 12, 26);
                if (Hov(moreId + "_inv")) Fill(g, ir, 6, Color.FromArgb(28, 255, 255, 255));
                TxtBox(g, invite, F(12f, false), Hov(moreId + "_inv") ? Color.White : CGold, new RectangleF(x, y, cw, 20), StringAlignment.Near);
                Hit(moreId + "_inv", ir);
            }
        }

        // 底部加入栏
        void DrawJoinBar(Graphics g, object d, RectangleF c)
        {
            CommunityCard(g, c, Color.FromArgb(132, 103, 191), false);
            // y centres a 20 px row vertically in the bar.
            float x = c.X + 18, y = c.Y + (c.Height - 20) / 2;
            WowIcon(g, "join", new RectangleF(x, y, 20, 20));
            Txt(g, L.S("加入我们", "Join us"), F(13.5f, true), CTxt, x + 28, y);
            // x moves past the title plus a 20 px gap. The platform links start from there.
            x += 28 + Wd(g, L.S("加入我们", "Join us"), F(13.5f, true)) + 20;
            object links = CommunityData.Obj(d, "links");
            var plats = new List<string[]>();
            // 中文 UI 列出 QQ / 公众号 / 视频号
            if (!L.En)
            {
                // Every QQ group is listed except those whose "full" value reads exactly "True".
                // Each id embeds the group number.
                foreach (var qq in CommunityData.Arr(links, "qq"))
                    if (CommunityData.S(qq, "full") != "True")
                        plats.Add(new[] { "cm_qq_" + CommunityData.S(qq, "number"), "QQ " + CommunityData.S(qq, "label") + " " + CommunityData.S(qq, "number") + "  复制" });
                if (CommunityData.S(links, "mp") != "") plats.Add(new[] { "cm_mp", "公众号 " + CommunityData.S(links, "mp") });
                // zh-CN shows a fixed label, while other non-English codes show the "channels"
                // value.
                if (CommunityData.S(links, "channels") != "") plats.Add(new[] { "cm_channels", L.Code == "zh-CN" ? "抖音 魔兽装备管家·ObvoRia" : "视频号 / 抖音 " + CommunityData.S(links, "channels") });
            }
            // Telegram and X are skipped only for zh-CN. A non-English, non-zh-CN UI therefore
            // gets both the Chinese platforms and these.
            if (L.Code != "zh-CN" && CommunityData.S(links, "telegram") != "") plats.Add(new[] { "cm_tg", "Telegram" });
            if (L.Code != "zh-CN" && CommunityData.S(links, "x") != "") plats.Add(new[] { "cm_x", "X @ObvoRiaApp" });
            foreach (var p in plats)
            {
                float pw = Wd(g, p[1], F(12.5f, false)) + 16;
                // Platforms are laid out in list order. The first one that would cross c.Right -
                // 10 ends the loop, so later entries are dropped rather than wrapped.
                if (x + pw > c.Right - 10) break;
                var pr = new RectangleF(x, c.Y + 10, pw, c.Height - 20);
                if (Hov(p[0])) Fill(g, pr, 8, Color.FromArgb(34, 255, 255, 255));
                // QQ entries are picked out in gold by their id prefix.
                TxtBox(g, p[1], F(12.5f, false), p[0].StartsWith("cm_qq_") ? CGold : CTxt, pr, StringAlignment.Center);
                Hit(p[0], pr);
                x += pw + 6;
            }
        }

        /// <summary>
        /// The tip shows only when not busy, no hint is passed, _tipCta is off, and _kind is Idle,
        /// Updated or Installed.
        /// </summary>
        bool HomeTipShown(bool hint) { return !_busy && !hint && !_tipCta && (_kind == Outcome.Idle || _kind == Outcome.Updated || _kind == Outcome.Installed); }

        // 「本月已经帮你更新插件 N 次」
        string HomeTipCount()
        {
            // A negative _histN means history is not loaded yet, so it is loaded on first use.
            // Zero or less after loading gives an empty string.
            if (_histN < 0) LoadHist();
            if (_histN <= 0) return "";
            // A last update from today shows "today HH:mm". Older ones use "MMM d" in the
            // invariant culture for English or "MM-dd" otherwise.
            string when = _histLast.Date == DateTime.Today ? L.S("今天 ", "today ") + _histLast.ToString("HH:mm") : (L.En ? _histLast.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture) : _histLast.ToString("MM-dd"));
            // English switches to "time" when the count is exactly 1.
            return L.S("本月已帮你更新插件 " + _histN + " 次 · 最近一次 " + when, "Updated your addons " + _histN + (_histN == 1 ? " time" : " times") + " this month · last " + when);
        }

        /// <summary>
        /// Once TipCta reports paid, the support link becomes a thank-you line.
        /// </summary>
        string HomeTipLink() { return !Launcher.TipCta.IsPaid() ? L.S("♥ 请作者喝杯奶茶 ›", "♥ Buy the dev a tea ›") : L.S("♥ 谢谢你的支持", "♥ Thanks for your support"); }

        // 这一行占的宽度：入口恒在，次数没有就不占
        float HomeTipWidth(Graphics g, bool hint)
        {
            if (!HomeTipShown(hint)) return 0;
            string count = HomeTipCount();
            // This mirrors DrawHomeTip: link width × 1.15 + 8, plus count width × 1.1 + 6 and an 8
            // px gap (the 14) when there is a count, plus 12 px of margin. If you change one
            // formula, change the other to match.
            return Wd(g, HomeTipLink(), F(13f, true)) * 1.15f + 8 + (count != "" ? Wd(g, count, F(12f, false)) * 1.1f + 14 : 0) + 12;
        }

        void DrawHomeTip(Graphics g, RectangleF hero)
        {
            if (!HomeTipShown(false)) return;
            string link = HomeTipLink(), count = HomeTipCount();
            bool paid = Launcher.TipCta.IsPaid();
            // The link is right-anchored 36 px inside the hero's right edge at y + 256, and its
            // width is scaled by 1.15 for headroom.
            float lw = Wd(g, link, F(13f, true)) * 1.15f + 8, lx = hero.Right - 36 - lw;
            var lr = new RectangleF(lx, hero.Y + 256, lw, 24);
            TxtBox(g, link, F(13f, true), paid ? CFaint : Hov("home_tip") ? Color.FromArgb(255, 210, 100) : CGold, lr, StringAlignment.Far);
            // After payment, the link is drawn greyed and gets no Hit, so it is not clickable.
            if (!paid) Hit("home_tip", lr);
            if (count != "")
            {
                float cw = Wd(g, count, F(12f, false)) * 1.1f + 6;
                // The count is placed 8 px left of the link and right-aligned, one pixel lower
                // than the link.
                TxtBox(g, count, F(12f, false), CFaint, new RectangleF(lx - 8 - cw, hero.Y + 257, cw, 24), StringAlignment.Far);
            }
        }
    }
}
