/*
 * Paints the launcher's custom-drawn sidebar and title-bar controls with GDI+. Each clickable
 * rectangle is passed to Hit under a string key, and Hov is queried with that same key to choose
 * hover colours. DrawSide stacks navigation items at a vertical pitch derived from how many
 * optional items are shown and whether the mini-program QR block takes the lower area. The active
 * item is chosen by comparing _page with fixed page keys. DrawTitleButtons draws the language pill
 * and the minimize and close glyphs at fixed coordinates on the right of the title bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalvoVel
{
    // 主窗口（自绘）：左侧图标导航
    //（社区 / 魔兽世界 / 无限服 / 资讯 / 路线 / 设置），右侧按当前页呈现内容。
    internal partial class Launcher : Form
    {
        // 侧栏
        private void DrawSide(Graphics g)
        {
            // Fills the whole sidebar strip, SIDE wide and H tall, before any item is drawn on
            // top.
            using (var b = new SolidBrush(CSide)) g.FillRectangle(b, 0, 0, SIDE, H);
            if (Program.Logo != null) g.DrawImage(Program.Logo, 18, 18, 40, 40);
            using (var p = new Pen(CLine)) g.DrawLine(p, 18, 74, 58, 74);

            // 动态侧栏：「时光服」「公会」导航项按需显示
            bool wb = TitanNav, gs = GuildNavShown;
            bool compact = false;
            float top0 = compact ? 84 : 88, pitch = compact ? 62 : 78;
            float ih = compact ? 60 : 68;
            float accOff = compact ? 4 : 6, icoSize = compact ? 42 : 46;
            float accY = compact ? 14 : 16, accH = compact ? 32 : 34;
            if (!compact)
            {
                // Counts the stacked items: five fixed ones (community, wow, forever, news,
                // routes), plus titan and guild when shown. The mini-program and settings entries
                // sit at fixed positions and are not counted.
                int items = 5 + (wb ? 1 : 0) + (gs ? 1 : 0);
                // Stacked items must end above the QR block at 530 when it is drawn, otherwise
                // above the gear at 608, leaving a 10px margin.
                float bottom = (L.Code == "zh-CN" && Program.MpQr != null ? 530 : 608) - 10;
                // Spreads the items evenly up to 78px apart. With no optional items and no QR,
                // bottom is 598, and (598-88-68)/4 floors to 110, which is capped at 78. With both
                // optional items and the QR block, bottom is 520 and (520-88-60... first pass
                // (520-88-68)/6 floors to 60.
                pitch = Math.Min(78, (float)Math.Floor((bottom - top0 - ih) / (items - 1)));
                // When the pitch leaves less than a 2px gap under a 68px item, the code switches
                // to the smaller 60px metrics and recomputes. In the seven-item case this gives
                // (520-88-60)/6 = 62. The result is not checked a second time.
                if (pitch < ih + 2) { ih = 60; accOff = 4; icoSize = 42; accY = 14; accH = 32; pitch = Math.Min(78, (float)Math.Floor((bottom - top0 - ih) / (items - 1))); }
            }
            // si is the slot index. Each item takes y = top0 + pitch * si++, so optional items
            // push every later item down one pitch.
            int si = 0; float y;

            // 社区（入口页）：❤ 图标
            y = top0 + pitch * si++;
            var rCom = new RectangleF(10, y, 56, ih);
            bool actC = _page == "community";
            // The background is drawn only when the item is active or hovered, using a lighter
            // fill for active than for hover.
            if (actC || Hov("nav_community")) Fill(g, rCom, 12, actC ? Color.FromArgb(30, 33, 41) : Color.FromArgb(24, 26, 32));
            // Draws a 3px gold accent bar on the sidebar's left edge beside the active item.
            if (actC) Fill(g, new RectangleF(0, y + accY, 3, accH), 1.5f, CGold);
            WowIcon(g, "heart", new RectangleF(19, y + accOff, 38, 38));
            // The label is centred across the full 76px sidebar width, just under the icon at y +
            // icoSize.
            TxtBox(g, L.S("社区", "Community"), F(11), actC ? CTxt : CFaint, new RectangleF(0, y + icoSize, 76, 18), StringAlignment.Center);
            // Registers the item's whole rectangle under the same key that Hov checks above.
            Hit("nav_community", rCom);

            // 魔兽世界：有图标时圆角裁剪绘制，否则渐变圆 + 文字
            y = top0 + pitch * si++;
            var rWow = new RectangleF(10, y, 56, ih);
            bool actW = _page == "wow";
            if (actW || Hov("nav_wow")) Fill(g, rWow, 12, actW ? Color.FromArgb(30, 33, 41) : Color.FromArgb(24, 26, 32));
            if (actW) Fill(g, new RectangleF(0, y + accY, 3, accH), 1.5f, CGold);
            var rWi = new RectangleF(19, y + accOff, 38, 38);
            if (Program.WowIcon != null)
            {
                using (var wp = Round(rWi, 9))
                {
                    // Save and Restore confine the rounded clip to this icon, so later drawing is
                    // not clipped to it.
                    var ws = g.Save(); g.SetClip(wp); g.DrawImage(Program.WowIcon, rWi); g.Restore(ws);
                }
            }
            else
            {
                // Used only when no icon image is loaded: a vertical gold gradient circle with a
                // text label.
                using (var wgb = new LinearGradientBrush(rWi, Color.FromArgb(255, 214, 120), Color.FromArgb(176, 122, 30), 90)) g.FillEllipse(wgb, rWi);
                TxtBox(g, L.S("魔兽", "WoW"), F(12, true), Color.FromArgb(50, 32, 6), rWi, StringAlignment.Center);
            }
            TxtBox(g, L.S("魔兽世界", "WoW"), F(11), actW ? CTxt : CFaint, new RectangleF(0, y + icoSize, 76, 18), StringAlignment.Center);
            Hit("nav_wow", rWow);

            // 无限服（Forever）：有图标时圆角裁剪绘制，否则渐变底 + 金色 ∞
            y = top0 + pitch * si++;
            var rTw = new RectangleF(10, y, 56, ih);
            bool actT = _page == "forever";
            if (actT || Hov("nav_forever")) Fill(g, rTw, 12, actT ? Color.FromArgb(30, 33, 41) : Color.FromArgb(24, 26, 32));
            if (actT) Fill(g, new RectangleF(0, y + accY, 3, accH), 1.5f, CGold);
            var rFi = new RectangleF(19, y + accOff, 38, 38);
            // Alpha is full when the item is active or hovered and 150 otherwise. Only the
            // fallback drawing uses it. The border takes two thirds of it, so 150 becomes 100.
            int fa = actT || Hov("nav_forever") ? 255 : 150;
            if (Program.FvIcon != null)
            {
                using (var fp = Round(rFi, 9))
                {
                    var fs = g.Save(); g.SetClip(fp); g.DrawImage(Program.FvIcon, rFi); g.Restore(fs);
                }
            }
            else
            {
                using (var fb = new LinearGradientBrush(rFi, Color.FromArgb(fa, 44, 30, 70), Color.FromArgb(fa, 18, 22, 40), 90))
                using (var fp = Round(rFi, 9)) g.FillPath(fb, fp);
                Stroke(g, rFi, 9, Color.FromArgb(fa * 2 / 3, 240, 190, 70));
                // The ∞ box is moved up 3px within the icon rectangle.
                TxtBox(g, "∞", F(26, true), Color.FromArgb(fa, 240, 190, 70),
                    new RectangleF(rFi.X, rFi.Y - 3, rFi.Width, rFi.Height), StringAlignment.Center);
            }
            TxtBox(g, L.S("无限服", "Forever"), F(11), actT ? CTxt : CFaint, new RectangleF(0, y + icoSize, 76, 18), StringAlignment.Center);
            Hit("nav_forever", rTw);

            // 时光服（可选；按当前页亮起）
            if (wb)
            {
                // When shown, titan takes the slot right after forever.
                y = top0 + pitch * si++;
                var rTitan = new RectangleF(10, y, 56, ih);
                bool actTi = _page == "titan";
                if (actTi || Hov("nav_titan")) Fill(g, rTitan, 12, actTi ? Color.FromArgb(30, 33, 41) : Color.FromArgb(24, 26, 32));
                if (actTi) Fill(g, new RectangleF(0, y + accY, 3, accH), 1.5f, CGold);
                var rTi = new RectangleF(19, y + accOff, 38, 38);
                // Same alpha rule as forever, but dimmed to 160.
                int alpha = actTi || Hov("nav_titan") ? 255 : 160;
                if (Program.TitanIcon != null)
                {
                    using (var tp = Round(rTi, 9))
                    {
                        var tst = g.Save();
                        g.SetClip(tp); g.DrawImage(Program.TitanIcon, rTi);
                        g.Restore(tst);
                    }
                }
                else
                {
                    using (var bb = new LinearGradientBrush(rTi, Color.FromArgb(alpha, 40, 78, 120), Color.FromArgb(alpha, 16, 26, 44), 90))
                    using (var bp = Round(rTi, 9)) g.FillPath(bb, bp);
                    Stroke(g, rTi, 9, Color.FromArgb(alpha * 2 / 3, 150, 210, 255));
                    TxtBox(g, "时", F(19, true), Color.FromArgb(alpha, 190, 228, 255), rTi, StringAlignment.Center);
                }
                // Unlike the other labels, this text does not go through L.S and is always
                // Chinese.
                TxtBox(g, "时光服", F(11), actTi ? CTxt : CFaint, new RectangleF(0, y + icoSize, 76, 18), StringAlignment.Center);
                Hit("nav_titan", rTitan);
            }

            // 资讯（📰 + 小红点）
            y = top0 + pitch * si++;
            var rNews = new RectangleF(10, y, 56, ih);
            bool actN = _page == "news";
            if (actN || Hov("nav_news")) Fill(g, rNews, 12, actN ? Color.FromArgb(30, 33, 41) : Color.FromArgb(24, 26, 32));
            if (actN) Fill(g, new RectangleF(0, y + accY, 3, accH), 1.5f, CGold);
            WowIcon(g, "news", new RectangleF(19, y + accOff, 38, 38));
            // The red dot appears only when the news page is not open and NewsUnseen returns true.
            if (!actN && NewsUnseen())
                using (var b = new SolidBrush(CBad)) g.FillEllipse(b, 50, y + 2, 10, 10);
            TxtBox(g, L.S("资讯", "News"), F(11), actN ? CTxt : CFaint, new RectangleF(0, y + icoSize, 76, 18), StringAlignment.Center);
            Hit("nav_news", rNews);

            // 路线
            y = top0 + pitch * si++;
            var rRoutes = new RectangleF(10, y, 56, ih);
            bool actR = _page == "routes";
            if (actR || Hov("nav_routes")) Fill(g, rRoutes, 12, actR ? Color.FromArgb(30, 33, 41) : Color.FromArgb(24, 26, 32));
            if (actR) Fill(g, new RectangleF(0, y + accY, 3, accH), 1.5f, CGold);
            WowIcon(g, "route", new RectangleF(19, y + accOff, 38, 38));
            TxtBox(g, L.S("路线", "Routes"), F(11), actR ? CTxt : CFaint, new RectangleF(0, y + icoSize, 76, 18), StringAlignment.Center);
            Hit("nav_routes", rRoutes);

            // 小程序（仅简体中文且有二维码时）：二维码入口
            if (L.Code == "zh-CN" && Program.MpQr != null)
            {
                // Drawn at fixed coordinates outside the pitch stack. This is why the stack's
                // bottom limit drops to 530 whenever this block is shown.
                var rMini = new RectangleF(10, 530, 56, 68);
                // Highlighted while _mpOpen is set or on hover, with no accent bar and a single
                // fill colour.
                if (_mpOpen || Hov("nav_mp")) Fill(g, rMini, 12, Color.FromArgb(24, 26, 32));
                var mr = new RectangleF(19, 536, 38, 38);
                using (var gp = Round(mr, 8)) { var st = g.Save(); g.SetClip(gp); g.DrawImage(Program.MpQr, mr); g.Restore(st); }
                TxtBox(g, "小程序", F(11), _mpOpen ? CTxt : CFaint, new RectangleF(0, 576, 76, 18), StringAlignment.Center);
                Hit("nav_mp", rMini);
            }

            // 公会（可见时）
            if (gs) DrawGuildNav(g, top0 + pitch * si++);

            // 设置（底部）
            var rGear = new RectangleF(14, 608, 48, 48);
            bool actS = _page == "settings";
            if (actS || Hov("nav_set")) Fill(g, rGear, 10, actS ? Color.FromArgb(30, 33, 41) : Color.FromArgb(24, 26, 32));
            // The 28px accent spans 618 to 646, centred on the 48px gear at 608 to 656.
            if (actS) Fill(g, new RectangleF(0, 618, 3, 28), 1.5f, CGold);
            // Draws the gear glyph from a 22px Segoe UI Symbol font, which is disposed once the
            // text is drawn.
            using (var gf = new Font("Segoe UI Symbol", 22f, FontStyle.Regular, GraphicsUnit.Pixel))
                TxtBox(g, "\u2699", gf, actS ? CTxt : CFaint, rGear, StringAlignment.Center);
            Hit("nav_set", rGear);
        }

        private void DrawTitleButtons(Graphics g)
        {
            // Minimize and close are 46x36 buttons, placed side by side so that close ends at x =
            // 1080.
            var rMin = new RectangleF(988, 0, 46, 36);
            var rX = new RectangleF(1034, 0, 46, 36);

            // 语言胶囊：显示当前语言
            var rLang = new RectangleF(934, 7, 46, 22);
            Fill(g, rLang, 6, Hov("lang") ? Color.FromArgb(48, 52, 62) : Color.FromArgb(30, 33, 41));
            // "en" shows EN and "zh-TW" shows 繁. Any other code, including zh-CN, shows 简.
            string lab = L.Code == "en" ? "EN" : (L.Code == "zh-TW" ? "繁" : "简");
            TxtBox(g, lab, F(12, true), Hov("lang") ? Color.White : CFaint, rLang, StringAlignment.Center);
            Hit("lang", rLang);

            // Minimize gets a faint translucent white on hover, while close gets a solid red.
            if (Hov("min")) using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillRectangle(b, rMin);
            if (Hov("close")) using (var b = new SolidBrush(Color.FromArgb(232, 17, 35))) g.FillRectangle(b, rX);
            using (var p = new Pen(CTxt, 1.2f))
            {
                // The minimize glyph is a 10px horizontal line at y = 18. The two diagonals below
                // form an X inside the 10x10 box from y 13 to 23.
                g.DrawLine(p, rMin.X + 18, 18, rMin.X + 28, 18);
                g.DrawLine(p, rX.X + 18, 13, rX.X + 28, 23);
                g.DrawLine(p, rX.X + 28, 13, rX.X + 18, 23);
            }
            // Hit areas are registered after painting, covering each full button rectangle.
            Hit("min", rMin); Hit("close", rX);
        }
    }
}
