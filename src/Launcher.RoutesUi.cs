/*
 * Draws the team-routes tab of the launcher and handles its clicks. Each leaderboard row, the
 * unlock card and the overlays (spec picker, QR sign-in or pay, browser sign-in and Ko-fi code)
 * are painted with GDI+ and register their clickable rectangles by string id while drawing.
 * HandleRoutesClick then maps a clicked id to an action. Sign-in and payment requests run on the
 * thread pool, and their results are marshalled back with BeginInvoke before any field is touched.
 * The shared _rt* fields carry the state between painting, clicks and those callbacks, with
 * _rtOverlay selecting what is drawn and which clicks are honoured.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DalvoVel {
    internal partial class Launcher {
        // 组队路线页签
        private void RtHit(string id, RectangleF r, RectangleF view) {
            // The intersection is empty when the row lies fully outside the viewport. When the row
            // is half scrolled out, only the visible part is registered: a 62-high row at y=440
            // against a view ending at 472 keeps a 32-high target.
            var c = RectangleF.Intersect(r, view);                 // 行有滚动视口，画外不点
            if (c.Width > 0 && c.Height > 0) Hit(id, c);
        }

        /// <summary>
        /// Draws one 62-pixel leaderboard row and returns the y for the next row, which adds a
        /// 6-pixel gap. Entry 0 gets the gold fill and outline only when unlocked, and a locked row
        /// hides its route buttons and shows the unlock prompt instead.
        /// </summary>
        private float DrawRouteRow(Graphics g, Dictionary<string, object> e, int i, bool locked, float x, float y, float w, RectangleF view) {
            var rr = new RectangleF(x, y, w, 62);
            // Alpha 34 tints the card with a faint gold background. The same GDI+ colour pattern
            // with other alpha values is reused throughout the file.
            Fill(g, rr, 10, i == 0 && !locked ? Color.FromArgb(34, CGold.R, CGold.G, CGold.B) : CCard);
            if (!locked && i == 0) Stroke(g, rr, 10, Color.FromArgb(150, CGold.R, CGold.G, CGold.B));
            var who = "#" + CommunityData.S(e, "rank") + "  " + CommunityData.S(e, "player");
            Txt(g, who, F(14.5f, true), locked ? Color.FromArgb(170, CTxt.R, CTxt.G, CTxt.B) : CTxt, x + 14, y + 9);
            // The measured width of the rank and name positions the server and region text just
            // after them on the same line.
            float wl = Wd(g, who, F(14.5f, true));
            Txt(g, CommunityData.S(e, "server") + " · " + CommunityData.S(e, "region"), F(12), CFaint, x + 20 + wl, y + 11);
            Txt(g, "+" + CommunityData.S(e, "key") + "  " + CommunityData.S(e, "time")
                + (CommunityData.S(e, "timed") == "True" ? L.S("  限时", "  timed") : ""), F(12), CFaint, x + 14, y + 35);
            if (locked) {
                var note = L.S("第 3–5 名需解锁赛季通行", "Ranks 3–5 need the season pass");
                var brass = Hov("rt_goto_unlock") ? Color.White : CGold;     // 是按钮，不是注脚
                // Padding of 12% plus 8 pixels keeps the measured text from clipping in the box. A
                // 200-pixel note gives pw2 = 232, so the text starts at x + w − 248.
                float pw2 = Wd(g, note, F(12)) * 1.12f + 8;
                float px = x + w - 16 - pw2, ly = y + 27;
                TxtBox(g, note, F(12), brass, new RectangleF(px, y, pw2 + 6, 62), StringAlignment.Near);
                DrawLock(g, px - 18, ly, brass);
                // The hit box starts 24 pixels left of the text so it covers the lock icon drawn
                // at px − 18, which is 12 pixels wide. This makes the icon and the note a single
                // button.
                RtHit("rt_goto_unlock", new RectangleF(px - 24, y + 14, pw2 + 34, 34), view);
            } else {
                var route = CommunityData.Obj(e, "route") as Dictionary<string, object>;
                // Buttons are laid out from the right edge leftwards, and bx moves left by each
                // button width. The Log button, if present, is placed first, followed by an
                // 8-pixel gap and then the copy button.
                float bx = x + w - 14;
                if (CommunityData.S(e, "report") != "") {           // 原始战斗记录
                    var rl = L.S("原始战斗记录", "Log");
                    float rbw2 = Wd(g, rl, F(12)) + 22; bx -= rbw2;
                    var rb = new RectangleF(bx, y + 16, rbw2, 30);
                    // The hit ids carry the row index after "|". HandleRoutesClick parses it back
                    // and looks up the same index in the board's entries.
                    Fill(g, rb, 8, Hov("rt_rep|" + i) ? CCardHi : Color.FromArgb(30, 33, 41));
                    TxtBox(g, rl, F(12), CTxt, rb, StringAlignment.Center); RtHit("rt_rep|" + i, rb, view);
                    bx -= 8;
                }
                if (route != null && CommunityData.S(route, "code") != "") {
                    var btn = L.S("复制 MDT 字符串", "Copy MDT string"); float bw = Wd(g, btn, F(12.5f, true)) + 26;
                    bx -= bw;
                    var br = new RectangleF(bx, y + 16, bw, 30);
                    Fill(g, br, 8, Hov("rt_copy|" + i) ? Color.FromArgb(80, CGold.R, CGold.G, CGold.B) : Color.FromArgb(44, CGold.R, CGold.G, CGold.B));
                    Stroke(g, br, 8, CGold);
                    TxtBox(g, btn, F(12.5f, true), CGold, br, StringAlignment.Center);
                    RtHit("rt_copy|" + i, br, view);
                } else
                    TxtBox(g, L.S("这局没有公开路线", "No public route for this run"), F(12), CFaint, new RectangleF(bx - 200, y, 190, 62), StringAlignment.Far);
            }
            return y + 68;
        }

        private void DrawLock(Graphics g, float x, float y, Color c) {       // 小锁图标
            // The half-ellipse from 180° sweeping 180° forms the shackle above the 12×9 filled
            // body drawn below it.
            using (var p = new Pen(c, 1.6f)) g.DrawArc(p, x + 2.5f, y - 6, 7, 10, 180, 180);
            Fill(g, new RectangleF(x, y, 12, 9), 2, c);
        }

        /// <summary>
        /// Draws the 132-high season-pass card and returns y + 140. While drawing, it records the
        /// card's content position, which the in-row unlock button uses to scroll to it.
        /// </summary>
        private float DrawUnlockCard(Graphics g, float x, float y, float w, RectangleF view) {
            double price = 6; try { price = Convert.ToDouble(CommunityData.Obj(_rtBoard, "price") ?? 6); } catch { }
            if (RtIntl) {                                        // 国际版价格是美元（priceUsd）
                // The international price replaces the domestic one completely, and it falls back
                // to 1 on its own when priceUsd is missing or cannot be converted.
                price = 1; try { price = Convert.ToDouble(CommunityData.Obj(_rtBoard, "priceUsd") ?? 1); } catch { }
            }
            // The "0.##" format drops trailing zeros, so 6 prints as "6" and 1.5 prints as "1.5".
            var pstr = price.ToString("0.##");
            var sym = RtIntl ? "$" : "¥";
            var card = new RectangleF(x, y, w, 132);
            Fill(g, card, 12, Color.FromArgb(28, CGold.R, CGold.G, CGold.B));
            Stroke(g, card, 12, CGold);
            Txt(g, sym + pstr, F(34, true), CGold, x + 20, y + 14);
            float pw = Wd(g, sym + pstr, F(34, true));
            Txt(g, L.S("/ 整个赛季", "/ whole season"), F(13), CFaint, x + 26 + pw, y + 34);
            // Only the third feature line differs between editions, and the domestic text is not
            // passed through L.S.
            string[] feats = { L.S("全部 40 个专精 · 8 个副本", "All 40 specs · 8 dungeons"), L.S("第 3–5 名完整路线，复制进 MDT", "Full routes for ranks 3–5, copy into MDT"), RtIntl ? L.S("和网站同一个账号，买一次都能看", "Same account as the website - buy once, see it everywhere") : "和网站、小程序同一个账号，买一次都能看" };
            var fy = y + 70f;
            foreach (var f in feats) { Txt(g, "✓ " + f, F(12), CTxt, x + 22, fy); fy += 19; }
            var label = (RtIntl ? L.S("用 Ko-fi 解锁 $", "Unlock with Ko-fi $") : "微信支付 ¥") + pstr;
            float bw = Wd(g, label, F(14, true)) + 40;
            var btn = new RectangleF(x + w - bw - 20, y + 46, bw, 40);
            // The pay button's colour follows the edition, and the hover state lightens each of
            // them slightly.
            if (RtIntl) Fill(g, btn, 10, Hov("rt_pay") ? Color.FromArgb(255, 118, 115) : Color.FromArgb(255, 94, 91));   // Ko-fi 自己的色
            else Fill(g, btn, 10, Hov("rt_pay") ? Color.FromArgb(10, 210, 100) : Color.FromArgb(7, 193, 96));
            TxtBox(g, label, F(14, true), Color.White, btn, StringAlignment.Center);
            RtHit("rt_pay", btn, view);
            _rtUnlockY = y + _rtScroll - RT_TOP;     // 内容坐标 = 画布坐标 + 滚动量，再减去页签区高度
            return y + 140;
        }

        // 登录 / 付款层
        private void DrawRoutesOverlay(Graphics g) {
            using (var dim = new SolidBrush(Color.FromArgb(185, 0, 0, 0)))
                g.FillRectangle(dim, 0, 0, W, H);
            Hit("rt_ov_bg", new RectangleF(0, 0, W, H));
            if (_rtOverlay == "spec") { DrawSpecPicker(g); return; }
            if (_rtOverlay == "weblogin" || _rtOverlay == "kofi") { DrawIntlOverlay(g); return; }
            var card = new RectangleF(350, 120, 380, 440);
            Fill(g, card, 16, Color.FromArgb(34, 30, 24));
            Stroke(g, card, 16, Color.FromArgb(120, CGold.R, CGold.G, CGold.B));
            // The card registers its own id. HandleRoutesClick swallows any overlay id it does not
            // recognise, so a click on the card does nothing instead of falling through to the
            // tab.
            Hit("rt_ov_card", card);
            var x = new RectangleF(card.Right - 40, card.Y + 8, 32, 32);
            TxtBox(g, "✕", F(16), Hov("rt_ov_x") ? Color.White : CFaint, x, StringAlignment.Center);
            Hit("rt_ov_x", x);
            var title = _rtOverlay == "login" ? L.S("微信扫码登录", "Sign in with WeChat") : L.S("微信扫码支付", "Pay with WeChat");
            TxtBox(g, title, F(18, true), CTxt, new RectangleF(card.X, card.Y + 26, card.Width, 30), StringAlignment.Center);
            var qr = new RectangleF(card.X + (card.Width - 240) / 2, card.Y + 70, 240, 240);
            Fill(g, qr, 12, Color.White);
            // _rtQr stays null until the background request delivers an image, and until then the
            // white square shows a placeholder.
            if (_rtQr != null) g.DrawImage(_rtQr, new RectangleF(qr.X + 12, qr.Y + 12, qr.Width - 24, qr.Height - 24));
            else TxtBox(g, L.S("正在生成…", "Generating…"), F(13), Color.Gray, qr, StringAlignment.Center);
            var foot = _rtOverlay == "login"
                ? L.S("用微信扫一扫，在小程序里点「确认」。和网站、小程序同一个账号。", "Scan with WeChat and confirm in the mini program.")
                : L.S("付完这里自动解锁第 3–5 名（本赛季）。", "Ranks 3–5 unlock here automatically once paid.");
            // The price line appears only in pay mode, and the footer text moves down 30 pixels to
            // make room for it.
            if (_rtOverlay == "pay") {
                double price = 6; try { price = Convert.ToDouble(CommunityData.Obj(_rtBoard, "price") ?? 6); } catch { }
                TxtBox(g, "¥" + price.ToString("0.##"), F(22, true), CGold, new RectangleF(card.X, card.Y + 318, card.Width, 30), StringAlignment.Center);
            }
            // A non-empty _rtOverlayMsg is treated as an error: it replaces the footer and is
            // drawn in the bad colour.
            TxtWrap(g, _rtOverlayMsg != "" ? _rtOverlayMsg : foot, F(12.5f), _rtOverlayMsg != "" ? CBad : CFaint,
                new RectangleF(card.X + 30, card.Y + (_rtOverlay == "pay" ? 356 : 326), card.Width - 60, 60));
        }

        // 国际版：登录在浏览器网页里确认，付款走 Ko-fi 解锁码（就地展示）。国区版的微信扫码层原样不动。
        private void DrawIntlOverlay(Graphics g) {
            bool kofi = _rtOverlay == "kofi";
            var card = new RectangleF(320, 140, 440, 400);
            Fill(g, card, 16, Color.FromArgb(34, 30, 24));
            Stroke(g, card, 16, Color.FromArgb(120, CGold.R, CGold.G, CGold.B));
            Hit("rt_ov_card", card);
            var x = new RectangleF(card.Right - 40, card.Y + 8, 32, 32);
            TxtBox(g, "✕", F(16), Hov("rt_ov_x") ? Color.White : CFaint, x, StringAlignment.Center);
            Hit("rt_ov_x", x);
            // y works as a running cursor down the card, and each block adds its own height plus
            // spacing.
            float y = card.Y + 28;
            TxtBox(g, kofi ? L.S("用 Ko-fi 解锁第 3–5 名", "Unlock ranks 3–5 with Ko-fi") : L.S("登录", "Sign in"), F(18, true), CTxt, new RectangleF(card.X, y, card.Width, 30), StringAlignment.Center);
            y += 50;
            float fx = card.X + 30, fw = card.Width - 60;
            if (!kofi) {
                TxtWrap(g, L.S("已在浏览器打开 routes-portal.example。在那里用 Battle.net 或 Google 登录，再点「确认，登录更新器」。这个窗口会自己更新。", "We opened routes-portal.example in your browser. Sign in with Battle.net or Google there, then click \"Yes, sign the updater in\". This window updates by itself."), F(13), CTxt, new RectangleF(fx, y, fw, 90));
                y += 110;
                var open = new RectangleF(fx, y, fw, 42);     // 没自动开成时的兜底按钮
                Fill(g, open, 10, Hov("rt_dv_open") ? CCardHi : CCard);
                Stroke(g, open, 10, CGold);
                TxtBox(g, L.S("重新打开登录页 ↗", "Open the sign-in page again ↗"), F(13.5f, true), CGold, open, StringAlignment.Center);
                // The reopen button is always drawn, but it becomes clickable only once the
                // sign-in URL has arrived.
                if (_rtDvUrl != "") Hit("rt_dv_open", open);
                y += 60;
                TxtWrap(g, _rtOverlayMsg != "" ? _rtOverlayMsg : L.S("等你在浏览器里确认…", "Waiting for you to confirm in the browser…"), F(12.5f), _rtOverlayMsg != "" ? CBad : CFaint, new RectangleF(fx, y, fw, 60));
                return;
            }
            TxtBox(g, L.S("你的解锁码", "Your unlock code"), F(12.5f), CFaint, new RectangleF(fx, y, fw, 20), StringAlignment.Center);
            y += 22;
            // An ellipsis stands in until _rtKfCode is filled.
            TxtBox(g, _rtKfCode != "" ? _rtKfCode : "…", F(30, true), CGold, new RectangleF(fx, y, fw, 46), StringAlignment.Center);
            y += 56;
            // The two buttons share the inner width with a 12-pixel gap. For fw = 380, each one is
            // 184 wide.
            float hw = (fw - 12) / 2;
            var copy = new RectangleF(fx, y, hw, 40);
            var open2 = new RectangleF(fx + hw + 12, y, hw, 40);
            Fill(g, copy, 10, Hov("rt_kf_copy") ? CCardHi : CCard);
            Stroke(g, copy, 10, CGold);
            TxtBox(g, L.S("复制解锁码", "Copy code"), F(13.5f, true), CGold, copy, StringAlignment.Center);
            Fill(g, open2, 10, Hov("rt_kf_open") ? Color.FromArgb(255, 118, 115) : Color.FromArgb(255, 94, 91));
            TxtBox(g, L.S("打开 Ko-fi ↗", "Open Ko-fi ↗"), F(13.5f, true), Color.White, open2, StringAlignment.Center);
            // Copy and open stay inert until a code exists, so neither can act on an empty code.
            if (_rtKfCode != "") { Hit("rt_kf_copy", copy); Hit("rt_kf_open", open2); }
            y += 56;
            double price = 1; try { price = Convert.ToDouble(CommunityData.Obj(_rtBoard, "priceUsd") ?? 1); } catch { }
            TxtWrap(g, L.S("在 Ko-fi 付 $" + price.ToString("0.##") + "，并把解锁码贴到留言栏。付款后大约一分钟，这里会自动解锁第 3–5 名。", "On Ko-fi, pay $" + price.ToString("0.##") + " and paste this code into the message box. Ranks 3–5 unlock here by themselves a minute or so after the payment."), F(12.5f), CTxt, new RectangleF(fx, y, fw, 60));
            y += 66;
            TxtWrap(g, _rtOverlayMsg != "" ? _rtOverlayMsg : L.S("等待到账…（可以关掉这个窗口，后台会继续等）", "Waiting for the payment… (you can close this window - it keeps checking)"), F(12), _rtOverlayMsg != "" ? CBad : CFaint, new RectangleF(fx, y, fw, 50));
        }

        /// <summary>
        /// Groups the specs by the text before the first "/" of each "spec" value. It sorts the
        /// classes and draws them two per row, one pill per spec, with the configured spec
        /// highlighted. It draws nothing when RtSpecs returns null.
        /// </summary>
        private void DrawSpecPicker(Graphics g) {
            var specs = RtSpecs();
            if (specs == null) return;
            var order = new List<string>();
            var byClass = new Dictionary<string, List<string>>();
            foreach (var kv in specs) {
                var s = CommunityData.S(kv.Value, "spec");
                var cls = s.Split('/')[0];
                if (!byClass.ContainsKey(cls)) { byClass[cls] = new List<string>(); order.Add(cls); }
                byClass[cls].Add(kv.Key);
            }
            order.Sort();
            // Two classes share each row, rounding up: 13 classes give 7 rows and a card height of
            // 56 + 280 + 20 = 356.
            int rowsN = (order.Count + 1) / 2;
            float ch = 56 + rowsN * 40 + 20;
            // The card is centred vertically but never starts above y = 40.
            var card = new RectangleF(106, Math.Max(40, (H - ch) / 2), W - 136, ch);
            Fill(g, card, 16, Color.FromArgb(28, 30, 38));
            Stroke(g, card, 16, Color.FromArgb(120, CGold.R, CGold.G, CGold.B));
            Hit("rt_ov_card", card);
            TxtBox(g, L.S("选择你的专精", "Pick your spec"), F(17, true), CTxt, new RectangleF(card.X + 24, card.Y + 14, 300, 30), StringAlignment.Near);
            var x = new RectangleF(card.Right - 40, card.Y + 10, 32, 32);
            TxtBox(g, "✕", F(16), Hov("rt_ov_x") ? Color.White : CFaint, x, StringAlignment.Center); Hit("rt_ov_x", x);
            float colW = (card.Width - 48) / 2, rowH = 40;
            int n = 0;
            foreach (var cls in order) {
                // Even n goes to the left column and odd n to the right, and n / 2 gives the row.
                float rowX = card.X + 24 + (n % 2) * colW, rowY = card.Y + 56 + (n / 2) * rowH;
                // The class label is taken from the first spec in that class's list.
                var name = RouteApi.ClassName(CommunityData.S(specs[byClass[cls][0]], "spec"));
                TxtBox(g, name, F(12.5f, true), CFaint, new RectangleF(rowX, rowY, 84, 30), StringAlignment.Near);
                float px = rowX + 88;
                foreach (var key in byClass[cls]) {
                    var btn = RouteApi.SpecOnly(CommunityData.S(specs[key], "spec"));
                    float bw = Wd(g, btn, F(12.5f)) + 20;
                    var br = new RectangleF(px, rowY + 2, bw, 26);
                    var cur = key == _app.Cfg.MdtSpec;
                    Fill(g, br, 13, cur ? Color.FromArgb(70, CGold.R, CGold.G, CGold.B) : (Hov("rt_pick|" + key) ? CCardHi : CCard));
                    if (cur) Stroke(g, br, 13, CGold);
                    TxtBox(g, btn, F(12.5f, cur), cur ? CGold : CTxt, br, StringAlignment.Center);
                    Hit("rt_pick|" + key, br); px += bw + 6;
                }
                n++;
            }
        }

        // 点击分派（组队路线页签 + 层）
        // ───────────────────── 动作 ─────────────────────
        private bool HandleRoutesClick(string id) {
            if (_rtOverlay != "") {
                if (id == "rt_ov_x" || id == "rt_ov_bg") { CloseRtOverlay(); return true; }
                if (id == "rt_dv_open") { RtOpen(_rtDvUrl); return true; }
                if (id == "rt_kf_open") { RtOpen(_rtKfUrl); return true; }
                if (id == "rt_kf_copy") {
                    try { Clipboard.SetText(_rtKfCode); } catch { }
                    RtToast(L.S("已复制 —— 贴到 Ko-fi 留言栏", "Code copied - paste it into the Ko-fi message")); return true;
                }
                if (id.StartsWith("rt_pick|")) {
                    // "rt_pick|" is 8 characters long, so the rest of the id is the spec key. The
                    // board is cleared and reloaded for the new spec.
                    _app.Cfg.MdtSpec = id.Substring(8); _app.Cfg.Save();
                    _rtOverlay = ""; _rtBoard = null; LoadBoard();
                    Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_rt_spec" } });
                    Invalidate(); return true;
                }
                return true;
            }
            if (id == "rt_spec") { _rtOverlay = "spec"; Invalidate(); return true; }
            if (id == "rt_login") { StartRtLogin(); return true; }
            if (id == "rt_site") {
                // The spec and slug query is added only when a spec is configured.
                OpenSite("/wow/mdt" + (_app.Cfg.MdtSpec != "" ? "?spec=" + _app.Cfg.MdtSpec + "&slug=" + _rtSlug : ""), "upd_rt_site"); return true;
            }
            // "rt_dg|" is 6 characters long, and the remainder becomes the selected slug.
            if (id.StartsWith("rt_dg|")) { _rtSlug = id.Substring(6); _rtBoard = null; LoadBoard(); Invalidate(); return true; }
            if (id == "rt_goto_unlock") {           // 页内按钮：滚动到付费卡
                // 472 is the visible content height used for clamping. With _rtContentH = 1200 and
                // _rtUnlockY = 900, maxY is 728 and the scroll becomes min(728, 860) = 728.
                float maxY = Math.Max(0, _rtContentH - 472);
                _rtScroll = Math.Max(0, Math.Min(maxY, _rtUnlockY - 40)); Invalidate(); return true;
            }
            if (id == "rt_pay") { StartRtPay(); return true; }
            if (id.StartsWith("rt_copy|") || id.StartsWith("rt_rep|")) {
                int at = int.Parse(id.Substring(id.IndexOf('|') + 1));
                var entries = CommunityData.Arr(_rtBoard, "entries");
                // An index outside the current entries is ignored, which covers a board that
                // changed after the row was painted.
                if (at < 0 || at >= entries.Count) return true;
                if (id.StartsWith("rt_rep|")) {
                    // The report link is opened through RtOpen, which only accepts https URLs.
                    RtOpen(CommunityData.S(entries[at], "report"));
                    return true;
                }
                var route = CommunityData.Obj(entries[at], "route") as Dictionary<string, object>;
                var code = route == null ? "" : CommunityData.S(route, "code");
                if (code == "") return true;
                try { Clipboard.SetText(code); } catch { }
                RtToast(L.S("已复制 —— 游戏里打开 MDT → 导入 → 粘贴", "Copied - in game: MDT → Import → paste"));
                // The position is sent one-based, so entry 0 is reported as rank 1.
                Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_rt_copy" }, { "pos", at + 1 } });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the toast text and its time, then starts a one-shot timer. The single tick stops
        /// and disposes the timer and repaints once, 3.1 seconds after _rtToastAt was set.
        /// </summary>
        private void RtToast(string s) {
            _rtToast = s; _rtToastAt = DateTime.Now; Invalidate();
            var t = new System.Windows.Forms.Timer { Interval = 3100 };
            t.Tick += delegate { t.Stop(); t.Dispose(); Invalidate(); };
            t.Start();
        }

        private void CloseRtOverlay() {
            _rtOverlay = "";
            _rtQr = null;
            _rtOverlayMsg = "";
            // The poll is stopped only while a login code is pending. StartRtPay clears
            // _rtLoginCode, so closing the pay overlay leaves a payment poll running.
            if (_rtPoll != null && _rtLoginCode != "") { _rtPoll.Stop(); _rtLoginCode = ""; }
            _gLoginBack = false;     // 取消登录 = 回到未登录
            Invalidate();
        }

        // ───────────────────── 登录 / 付款 ─────────────────────
        private static void RtOpen(string url) {
            if (string.IsNullOrEmpty(url) || url.StartsWith("https://") == false) return;
            try { System.Diagnostics.Process.Start(url); } catch { }
        }

        // 国际版登录 = 在浏览器打开登录页，用户在那里登录并确认；我们这边轮询，拿到结果就写进配置。
        private void StartRtWebLogin() {
            _rtOverlay = "weblogin"; _rtQr = null; _rtOverlayMsg = "";
            _rtOrder = ""; _rtDvUrl = "";
            Invalidate();
            Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_rt_weblogin" } });
            ThreadPool.QueueUserWorkItem(delegate {
                string body, cn; Dictionary<string, object> r = null;
                // st stays 0 if the call throws, and the callback treats that the same as a
                // non-200 status.
                int st = 0; try { st = RouteApi.Call("POST", "/api/wow/me/device-login", new Dictionary<string, object>(), _app.Cfg, out r, out body, out cn); } catch { }
                try {
                    BeginInvoke(new Action(() => {
                        // The result is dropped if the user closed or switched the overlay while
                        // the request was running.
                        if (_rtOverlay != "weblogin") return;
                        var url = st == 200 && r != null ? CommunityData.S(r, "url") : "";
                        if (url == "") { _rtOverlayMsg = L.S("登录启动失败，稍后再试", "Couldn't start sign-in - try again later"); Invalidate(); return; }
                        // The URL is extended with "&" rather than "?".
                        if (L.Code != "en") url += "&lang=zh";                    // 登录页自己不会判断系统语言
                        _rtDvUrl = url; _rtLoginCode = CommunityData.S(r, "code");
                        RtOpen(url);                                          // 自动把浏览器开到登录页；开不成时 _rtDvUrl 兜底按钮
                        StartRtPoll(); Invalidate();
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// Sends the international edition to browser sign-in. Otherwise it opens the QR sign-in
        /// overlay and fetches the QR image and code in the background, then starts polling once
        /// both have arrived.
        /// </summary>
        private void StartRtLogin() {
            if (RtIntl) { StartRtWebLogin(); return; }
            _rtOverlay = "login"; _rtQr = null; _rtOverlayMsg = ""; _rtOrder = "";
            Invalidate();
            ThreadPool.QueueUserWorkItem(delegate {
                string body, cn;
                var st = 0; System.Drawing.Image qr = null;
                Dictionary<string, object> j = null;
                try {
                    st = RouteApi.Call("POST", "/api/wow/me/qr-login", new Dictionary<string, object>(), _app.Cfg, out j, out body, out cn);
                    // The image is decoded on the worker thread, so the UI callback only assigns
                    // it.
                    if (st == 200 && j != null) qr = RouteApi.DataImage(CommunityData.S(j, "img"));
                } catch { }
                try {
                    BeginInvoke(new Action(() => {
                        if (_rtOverlay != "login") return;
                        // A missing image covers every failure path, whether the call threw,
                        // returned a non-200 status or sent no decodable "img".
                        if (qr == null) { _rtOverlayMsg = L.S("生成登录码失败，稍后再试", "Couldn't create the sign-in code - try again later"); Invalidate(); return; }
                        _rtQr = qr;
                        _rtLoginCode = CommunityData.S(j, "code");
                        StartRtPoll(); Invalidate();
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// Without a session, sign-in runs first instead of payment, and the international edition
        /// goes to the Ko-fi flow. Otherwise it requests a payment QR in the background and starts
        /// polling for the order.
        /// </summary>
        private void StartRtPay() {
            if (string.IsNullOrEmpty(_app.Cfg.Sess)) { StartRtLogin(); return; }
            if (RtIntl) { StartRtKofi(); return; }
            _rtOverlay = "pay"; _rtQr = null; _rtOverlayMsg = ""; _rtLoginCode = "";
            Invalidate();
            Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_rt_pay" } });
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> r = null; string body;
                string host = "";
                int st = 0; System.Drawing.Image qr = null;
                try {
                    // The out values arrive in this order: the response dictionary, the host
                    // string and the body. The host is later passed to Pay.Qr and stored in
                    // _rtHost.
                    st = RouteApi.Call("POST", "/api/wow/mdt/unlock", new Dictionary<string, object> { { "channel", "wechat" }, { "mode", "qr" } }, _app.Cfg, out r, out host, out body);
                    if (st == 200 && r != null && CommunityData.S(r, "code_url") != "")
                        qr = Pay.Qr(host, CommunityData.S(r, "code_url"));
                } catch { }
                try {
                    BeginInvoke(new Action(() => {
                        // A 401 is checked before the overlay test. It clears the saved session
                        // and restarts sign-in even if the user closed the pay overlay.
                        if (st == 401) { _app.Cfg.Sess = ""; _app.Cfg.Save(); StartRtLogin(); return; }
                        // An "unlocked" reply means the pass already covers this account, so the
                        // overlay closes and the board reloads without showing a QR.
                        if (st == 200 && r != null && CommunityData.S(r, "unlocked") == "True") {
                            CloseRtOverlay(); _rtBoard = null; LoadBoard(); return;     // 网站/小程序那边已经解锁了
                        }
                        if (_rtOverlay != "pay") return;
                        if (qr == null) { _rtOverlayMsg = L.S("没拿到支付码，稍后再试（也可以去网站解锁）", "Couldn't get a payment code - try again or unlock on the website"); Invalidate(); return; }
                        // The order id and host are kept for the polling that StartRtPoll starts
                        // next.
                        _rtQr = qr; _rtOrder = CommunityData.S(r, "order"); _rtHost = host;
                        StartRtPoll(); Invalidate();
                    }));
                } catch { }
            });
        }
    }
}
