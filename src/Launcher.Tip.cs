/*
 * Runs the in-window tip dialog and the weekly running-cost strip on the card. ProgressPct decides
 * whether the strip shows, and DrawProgressStrip draws it. OpenTip resets the dialog to step 1 and
 * fills the input boxes. DrawTipOverlay paints whichever step _tipStep holds and registers its
 * click regions. StartPay checks the input, creates an order on a worker thread and moves to the
 * QR step. StartPoll's UI timer then checks the order every 2 s, and can keep doing so after the
 * dialog is closed, so a late payment still reaches the thanks step (3).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace DalvoVel
{
    internal partial class Launcher : Form
    {
        /// <summary>本周运营费进度。暂停开关开着 / 周未知 / 已满 → -1（调用处直接不显示这条）。</summary>
        private double ProgressPct()
        {
            // Every path here returns either -1, which the caller treats as "hide the strip", or a
            // whole-number percent from 0 to 99.
            if (ProgressHide.Hidden()) return -1;
            if (_cm == null)
            {   // 社区数据只在启动取一次；开着撑着时节流再拉一次看有没有批下来（失败退避到下个周期）
                // Refetches at most once every 10 minutes. _pgFetchAt is stamped before the call,
                // so a failed fetch also waits for the next window.
                if ((DateTime.Now - _pgFetchAt).TotalMinutes >= 10) { _pgFetchAt = DateTime.Now; EnsureCommunity(false, false); }
                return -1;
            }
            object goal = CommunityData.Obj(_cm.Raw, "goal"); if (goal == null) return -1;
            double pct = Math.Round(CommunityData.N(goal, "pct"));
            // For example, a raw value of 99.6 rounds to 100 and hides the strip, 42.3 gives 42,
            // and a negative value is clamped to 0.
            return pct >= 100 ? -1 : Math.Max(0, pct);
        }
        // 卡片底部的一条：本周运营费进度条
        private void DrawProgressStrip(Graphics g, RectangleF card, double pct)
        {
            // The separator sits 52 px above the card bottom, and the strip's row starts 38 px
            // above it.
            using (var penSep = new Pen(CLine)) g.DrawLine(penSep, card.X + 22, card.Bottom - 52, card.Right - 22, card.Bottom - 52);
            float y = card.Bottom - 38;
            var bar = new RectangleF(card.X + 22, y + 8, 64, 5); Fill(g, bar, 2.5f, Color.FromArgb(52, 56, 66));
            // The gold fill is 64 px wide at 100%, with a 5 px minimum so small values stay
            // visible. For example, 30% gives 19.2 px, and 2% would give 1.28 px but is raised to
            // 5.
            if (pct > 0) Fill(g, new RectangleF(bar.X, bar.Y, Math.Max(5, bar.Width * (float)pct / 100), bar.Height), 2.5f, CGold);
            string t1 = L.S("本周运营费 " + pct + "%", "This week's costs " + pct + "%"), t2 = L.S("· ¥10 就能帮一把 ›", "· every bit helps ›");
            // Each measured text width is padded, and the next text box and the ✕ are placed from
            // these padded widths, so t2 starts right after t1.
            float w1 = Wd(g, t1, F(12)) * 1.1f + 4, w2 = Wd(g, t2, F(12, true)) * 1.12f + 4;
            TxtBox(g, t1, F(12), Color.FromArgb(200, 204, 212), new RectangleF(bar.Right + 8, y, w1, 20), StringAlignment.Near);
            var rl = new RectangleF(bar.Right + 8 + w1 + 2, y, w2, 20);
            TxtBox(g, t2, F(12, true), Hov("pg_tip") ? Color.FromArgb(255, 210, 100) : CGold, rl, StringAlignment.Near); Hit("pg_tip", rl);
            // ✕ 关掉（已经全满了不会显示；只是暂时不想看就关）
            var x2 = new RectangleF(rl.Right + 4, y, 18, 20); TxtBox(g, "✕", F(10), Hov("pg_x") ? CTxt : Color.FromArgb(96, 102, 112), x2, StringAlignment.Center); Hit("pg_x", x2);
        }
        /// <summary>
        /// entry is kept in _tipEntry with null turned into "". The English locale never shows the
        /// dialog and sends the user to the supporters web page instead.
        /// </summary>
        private void OpenTip(string entry)
        {
            _tipEntry = entry ?? "";
            if (L.En) { TipEvent("web_redirect", null); OpenSite("/wow/en/supporters", "upd_tip"); return; }
            // Starts a fresh order flow: clears the old error and order and disposes any QR image
            // from an earlier attempt before dropping it.
            _tipStep = 1; _tipErr = null; if (_tipQr != null) _tipQr.Dispose(); _tipQr = null; _tipOrder = null;
            _tipChars = Wtf.AllChars(_root);
            // Each character entry is indexed as [0] = name and [1] = realm. The first character
            // is used only when no name is remembered, so a name typed earlier survives reopening.
            if (_tipName == "") { var c0 = _tipChars.Count > 0 ? _tipChars[0] : null; _tipName = c0 != null ? c0[0] : ""; _tipRealm = c0 != null ? c0[1] : ""; }
            EnsureTipBoxes();
            Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_tip_open" } });
            TipEvent("view", null);
            Invalidate();
        }

        // ---------- 社区 / 打赏（更新窗自己完成下单、出码、查单） ----------

        private void EnsureTipBoxes()
        {
            // The boxes and combo are created once, on the first open, and reused. All four are
            // created together, which HideTipBoxes relies on when it checks only _tbName.
            if (_tbName == null)
            {
                _tbName = MakeBox(20);
                _tbMsg = MakeBox(200);
                _tbCustom = MakeBox(6);
                // 角色选择是下拉框（ComboBox）：列出本机读到的角色，选中后填进名字框
                _cbChar = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed,
                    BackColor = Color.FromArgb(28, 31, 38), ForeColor = CTxt, Visible = false, MaxDropDownItems = 12, DropDownWidth = (int)(250 * _s)
                };
                _cbChar.Font = new Font("Microsoft YaHei UI", 11.5f * _s, FontStyle.Regular, GraphicsUnit.Pixel);
                _cbChar.ItemHeight = Math.Max(18, (int)(22 * _s));
                _cbChar.DrawItem += (sender, e) =>
                {
                    // DrawItem can fire with index -1 (no item), so that case draws nothing.
                    if (e.Index < 0) return;
                    bool sel = (e.State & DrawItemState.Selected) != 0;
                    using (var bg = new SolidBrush(sel ? Color.FromArgb(66, 53, 25) : Color.FromArgb(28, 31, 38))) e.Graphics.FillRectangle(bg, e.Bounds);
                    using (var tb = new SolidBrush(sel ? CGold : CTxt)) e.Graphics.DrawString(Convert.ToString(_cbChar.Items[e.Index]), _cbChar.Font, tb, e.Bounds.X + 6, e.Bounds.Y + 2);
                };
                _cbChar.SelectedIndexChanged += delegate
                {
                    // _fillingChars suppresses this handler while EnsureTipBoxes rebuilds the item
                    // list. The bounds check keeps the index inside _tipChars, whose order matches
                    // the items.
                    if (_fillingChars || _cbChar.SelectedIndex < 0 || _cbChar.SelectedIndex >= _tipChars.Count) return;
                    var ch = _tipChars[_cbChar.SelectedIndex]; _tipName = ch[0]; _tipRealm = ch[1]; _tbName.Text = _tipName; Invalidate();
                };
                Controls.Add(_cbChar);
                // Typing any custom amount switches the selection to the custom tier (5). Clearing
                // the text leaves the tier as it is.
                _tbCustom.TextChanged += delegate { if (_tbCustom.Text.Length > 0) { _tipTier = 5; Invalidate(); } };
            }
            // Every open clears the message and the custom amount, but the name box is refilled
            // from the remembered _tipName.
            _tbName.Text = _tipName; _tbMsg.Text = ""; _tbCustom.Text = "";
            _fillingChars = true;
            _cbChar.Items.Clear(); int sel = -1;
            for (int i = 0; i < _tipChars.Count; i++)
            {
                _cbChar.Items.Add(_tipChars[i][0] + " · " + _tipChars[i][1]);
                if (_tipChars[i][0] == _tipName && _tipChars[i][1] == _tipRealm) sel = i;
            }
            // If the remembered name and realm match no entry, the combo shows the first
            // character. Because _fillingChars is still true, the name box keeps the remembered
            // name and is not overwritten.
            if (_tipChars.Count > 0) _cbChar.SelectedIndex = sel >= 0 ? sel : 0;
            _fillingChars = false;
        }
        /// <summary>
        /// The box starts hidden and is shown only when PlaceBox positions it during painting. max
        /// caps how many characters can be typed.
        /// </summary>
        private TextBox MakeBox(int max)
        {
            var t = new TextBox
            {
                BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(21, 23, 29), ForeColor = CTxt, MaxLength = max, Visible = false,
                Font = new Font("Microsoft YaHei UI", 12.5f * _s, FontStyle.Regular, GraphicsUnit.Pixel)
            };
            Controls.Add(t);
            return t;
        }
        private void PlaceBox(TextBox t, RectangleF r)
        {
            // r is in unscaled layout units, and multiplying by _s gives pixels. For example, X =
            // 100 at _s = 1.5 places the box at pixel 150.
            t.Location = new Point((int)(r.X * _s), (int)(r.Y * _s));
            t.Size = new Size((int)(r.Width * _s), (int)(r.Height * _s));
            if (!t.Visible) t.Visible = true;
        }
        private void PlaceCombo(ComboBox t, RectangleF r)
        {
            t.Location = new Point((int)(r.X * _s), (int)(r.Y * _s));
            t.Size = new Size((int)(r.Width * _s), (int)(r.Height * _s));
            if (!t.Visible) t.Visible = true;
        }
        private void HideTipBoxes()
        {
            if (_tbName != null) { _tbName.Visible = false; _tbMsg.Visible = false; _tbCustom.Visible = false; _cbChar.Visible = false; }
        }
        private void CloseTip()
        {
            // Only an open dialog (step above 0) reports a close event.
            if (_tipStep > 0) TipEvent("close", null);
            bool pendingPaid = _tipStep == 2 && _tipOrder != null;
            _tipStep = 0;
            HideTipBoxes();
            // If an order is waiting to be paid, the poll timer keeps running with step 0, and its
            // tick and paid handler accept step 0.
            if (_payPoll != null && !pendingPaid) _payPoll.Stop();   // 还在等付款就继续盯，关掉窗了真付了也能上墙
            Invalidate();
        }

        private void DrawTipOverlay(Graphics g)
        {
            // Clearing _hit drops the regions registered by the normal view, so while the overlay
            // is painted only the overlay's own keys are in _hit. They are collected in local and
            // copied in at the end.
            _hit.Clear();
            var local = new List<KeyValuePair<string, RectangleF>>();
            using (var dim = new SolidBrush(Color.FromArgb(185, 0, 0, 0))) g.FillRectangle(dim, 0, 0, W, H);
            var card = new RectangleF(270, 80, 540, 520);
            // The thanks step (3) uses a warmer top colour for the card's vertical gradient.
            Color ct = _tipStep == 3 ? Color.FromArgb(74, 56, 18) : Color.FromArgb(34, 30, 24);
            using (var gb = new LinearGradientBrush(card, ct, Color.FromArgb(29, 32, 41), 90))
            using (var gp = Round(card, 16)) g.FillPath(gb, gp);
            Stroke(g, card, 16, Color.FromArgb(109, 90, 34));
            var x1 = new RectangleF(card.Right - 40, card.Y + 8, 32, 32); TxtBox(g, "✕", F(16), Hov("tip_x") ? Color.White : CFaint, x1, StringAlignment.Center); local.Add(new KeyValuePair<string, RectangleF>("tip_x", x1));
            float px = card.X + 26, pw = card.Width - 52, y = card.Y + 24;
            if (_tipStep == 1)
            {
                Txt(g, "谢谢你愿意撑它一把", F(20, true), CTxt, px, y);
                WowIcon(g, "heart", new RectangleF(px + Wd(g, "谢谢你愿意撑它一把", F(20, true)) + 8, y + 3, 22, 22)); y += 36;
                // The count of other players is added to the text only when community data exists
                // and reports more than zero people.
                int people = _cm != null ? (int)CommunityData.N(_cm.Raw, "people") : 0;
                TxtWrap(g, "你的名字会出现在感谢墙上" + (people > 0 ? "，和 " + people + " 位玩家站在一起" : "") + " —— 网站、小程序、游戏里 /gi 都看得到。", F(12.5f), Color.FromArgb(207, 211, 218), new RectangleF(px, y, pw, 40));
                y += 46;
                // 六个档位，分两排铺开；没有固定金额的一格是自定义金额
                float gap = 8, tw = (pw - gap * 2) / 3, th = 58;
                for (int i = 0; i < 6; i++)
                {
                    // Tiles are laid out three per row: column = i % 3 and row = i / 3. With pw =
                    // 488 and gap 8, each tile is (488 - 16) / 3 ≈ 157.3 px wide, so tile 4 is in
                    // column 1 of row 1.
                    var r = new RectangleF(px + (i % 3) * (tw + gap), y + (i / 3) * (th + gap), tw, th);
                    bool on = _tipTier == i, hv = !on && Hov("tier_" + i);
                    Fill(g, r, 10, on ? Color.FromArgb(34, 240, 190, 70) : hv ? Color.FromArgb(38, 42, 52) : Color.FromArgb(28, 31, 38));
                    Stroke(g, r, 10, on ? CGold : Color.FromArgb(58, 63, 74));
                    if (on) Stroke(g, new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2), 9, CGold);
                    WowIcon(g, TipIcon[i], new RectangleF(r.X + 9, r.Y + 8, 20, 20));
                    TxtBox(g, TipName(i), F(11.5f, true), CTxt, new RectangleF(r.X + 33, r.Y + 8, r.Width - 38, 20), StringAlignment.Near);
                    // A tier with a positive fixed amount shows its price. Any other tier draws a
                    // small amount field and positions the real _tbCustom box inside it.
                    if (TipAmt[i] > 0) Txt(g, "¥" + TipAmt[i], F(15, true), CGold, r.X + 9, r.Y + 31);
                    else
                    {
                        // 其他：一个迷你的金额格，里面叠着真实的输入框
                        var ibx = new RectangleF(r.X + 9, r.Y + 31, r.Width - 18, 20);
                        Fill(g, ibx, 4, Color.FromArgb(21, 23, 29));
                        Txt(g, "¥", F(13, true), CGold, ibx.X + 4, ibx.Y + 1);
                        PlaceBox(_tbCustom, new RectangleF(ibx.X + 18, ibx.Y + 2, ibx.Width - 22, 17));
                    }
                    local.Add(new KeyValuePair<string, RectangleF>("tier_" + i, r));
                }
                // Moves past two tile rows, the single gap between them, and 10 px of spacing.
                y += th * 2 + gap + 10;
                TxtBox(g, "微信付款到账后自动上感谢墙，不用另外登记", F(11), CFaint, new RectangleF(px, y, pw, 16), StringAlignment.Near); y += 24;
                var lb = new RectangleF(px, y, pw, 36); Fill(g, lb, 8, Color.FromArgb(21, 23, 29));
                // 角色从本机游戏目录读出来，放在右侧下拉框里选
                Txt(g, "名字", F(12.5f), CFaint, lb.X + 12, lb.Y + 9);
                PlaceBox(_tbName, new RectangleF(lb.X + 52, lb.Y + 9, 145, 20));
                // The character combo is placed only when local characters were found. Otherwise a
                // hint fills that space and the name must be typed.
                if (_tipChars.Count > 0) PlaceCombo(_cbChar, new RectangleF(lb.Right - 218, lb.Y + 6, 206, 25));
                else TxtBox(g, "没有读到本机角色，可以手动填写", F(11), CFaint, new RectangleF(lb.X + 205, lb.Y, lb.Width - 217, 36), StringAlignment.Far);
                y += 44;
                var mb = new RectangleF(px, y, pw, 36); Fill(g, mb, 8, Color.FromArgb(21, 23, 29));
                PlaceBox(_tbMsg, new RectangleF(mb.X + 12, mb.Y + 9, mb.Width - 24, 20));
                y += 42;
                TxtBox(g, "↑ 想对作者说的话（会显示在感谢墙上，可以不写）", F(11), CFaint, new RectangleF(px, y - 4, pw, 16), StringAlignment.Near); y += 20;
                // Validation errors from StartPay appear here, above the pay button.
                if (_tipErr != null) TxtBox(g, _tipErr, F(12), CBad, new RectangleF(px, y - 2, pw, 18), StringAlignment.Near);
                var bt = new RectangleF(px, card.Bottom - 64, pw, 44); Fill(g, bt, 10, Hov("tip_pay") ? Color.FromArgb(255, 210, 100) : CGold);
                TxtBox(g, "微信支付", F(16, true), Color.FromArgb(28, 22, 8), bt, StringAlignment.Center); local.Add(new KeyValuePair<string, RectangleF>("tip_pay", bt));
            }
            else
            {
                // Steps 2 to 4 have no text input, so the WinForms boxes, which sit on top of the
                // painted card, must be hidden.
                HideTipBoxes();   // 跳过 / 已付款提示时输入框不能还悬在窗上
                if (_tipStep == 2)
                {
                    TxtBox(g, "打开手机微信，扫一扫", F(18, true), CTxt, new RectangleF(card.X, y, card.Width, 30), StringAlignment.Center); y += 44;
                    var qb = new RectangleF(card.X + (card.Width - 260) / 2, y, 260, 260); Fill(g, qb, 12, Color.White);   // 白底，扫码要有对比度
                    // _tipQr stays null from StartPay until the worker's result arrives, and the
                    // placeholder shows in the meantime.
                    if (_tipQr != null) g.DrawImage(_tipQr, new RectangleF(qb.X + 14, qb.Y + 14, qb.Width - 28, qb.Height - 28));
                    else TxtBox(g, "正在生成支付码…", F(13), Color.Gray, qb, StringAlignment.Center);
                    y += 276;
                    TxtBox(g, "付款成功这里会自动变化，不用刷新", F(13), Color.FromArgb(207, 211, 218), new RectangleF(card.X, y, card.Width, 22), StringAlignment.Center); y += 24;
                    TxtBox(g, "⏳ 等待支付 · 支付码 2 小时内有效", F(11.5f), CFaint, new RectangleF(card.X, y, card.Width, 20), StringAlignment.Center); y += 32;
                    // 扫不了就给个逃生口
                    string webTxt = "扫不了？用网页打赏 ›"; float wwTip = Wd(g, webTxt, F(12)) + 10;
                    var wb = new RectangleF(card.X + (card.Width - wwTip) / 2, y, wwTip, 22);
                    TxtBox(g, webTxt, F(12), Hov("tip_web") ? Color.White : CGold, wb, StringAlignment.Center); local.Add(new KeyValuePair<string, RectangleF>("tip_web", wb));
                }
                else if (_tipStep == 3)
                {
                    WowIcon(g, "heart", new RectangleF(card.X + (card.Width - 64) / 2, y + 6, 64, 64));
                    y += 86;
                    // 谢谢你，<名字>！—— 名字金色
                    string pre = "谢谢你，", nm = _tipPaidName + "！";
                    float wPre = Wd(g, pre, F(21, true)), wNm = Wd(g, nm, F(21, true));
                    // Centres the two-colour line as one unit: the start is card.X + (540 - wPre -
                    // wNm) / 2, and the gold name is drawn right after the prefix.
                    float tx0 = card.X + (card.Width - wPre - wNm) / 2;
                    Txt(g, pre, F(21, true), CTxt, tx0, y);
                    Txt(g, nm, F(21, true), CGold, tx0 + wPre, y);
                    y += 42;
                    using (var cf = new StringFormat { Alignment = StringAlignment.Center })
                    using (var db = new SolidBrush(Color.FromArgb(227, 229, 234)))
                        g.DrawString("你刚刚让 ObvoRia 又多撑了一段路。\n这周还在免费用它的每一个人，\n都有你的一份。", F(14), db, new RectangleF(px, y, pw, 80), cf);
                    y += 88;
                    var okb = new RectangleF(px + 20, y, pw - 40, 54); Fill(g, okb, 10, Color.FromArgb(64, 0, 0, 0));
                    TxtBox(g, "✅ 你的名字已经上了感谢墙", F(13, true), CTxt, new RectangleF(okb.X, okb.Y + 6, okb.Width, 22), StringAlignment.Center);
                    TxtBox(g, "网站 · 小程序 · 游戏里 /gi 同步显示", F(11.5f), CFaint, new RectangleF(okb.X, okb.Y + 28, okb.Width, 20), StringAlignment.Center);
                    y += 68;
                    // _tipGoalBefore is the percent captured in StartPay. The before → after line
                    // shows only when that value was known and the current community data reports
                    // a higher percent.
                    double pct = _cm != null ? Math.Round(CommunityData.N(CommunityData.Obj(_cm.Raw, "goal"), "pct")) : -1;
                    if (_tipGoalBefore >= 0 && pct > _tipGoalBefore) TxtBox(g, "本周运营费 " + _tipGoalBefore + "% → " + pct + "%", F(13.5f, true), CGold, new RectangleF(card.X, y, card.Width, 24), StringAlignment.Center);
                    var wb = new RectangleF(px + 30, card.Bottom - 68, pw - 60, 44); Fill(g, wb, 10, Hov("tip_wall") ? Color.FromArgb(255, 210, 100) : CGold);
                    TxtBox(g, "去感谢墙看看", F(15, true), Color.FromArgb(28, 22, 8), wb, StringAlignment.Center); local.Add(new KeyValuePair<string, RectangleF>("tip_wall", wb));
                }
                else if (_tipStep == 4)
                {
                    TxtBox(g, "这次没能打开微信支付", F(18, true), CTxt, new RectangleF(card.X, y + 60, card.Width, 30), StringAlignment.Center);
                    TxtWrap(g, _tipErr ?? "", F(12.5f), CFaint, new RectangleF(px, y + 110, pw, 60));
                    var wb = new RectangleF(px + 30, card.Bottom - 124, pw - 60, 44); Fill(g, wb, 10, Hov("tip_web") ? Color.FromArgb(255, 210, 100) : CGold);
                    TxtBox(g, "改用网页打赏", F(15, true), Color.FromArgb(28, 22, 8), wb, StringAlignment.Center); local.Add(new KeyValuePair<string, RectangleF>("tip_web", wb));
                    var rb = new RectangleF(px + 30, card.Bottom - 70, pw - 60, 40); Fill(g, rb, 10, Hov("tip_retry") ? CCardHi : Color.FromArgb(38, 42, 52));
                    TxtBox(g, "再试一次", F(13.5f), CTxt, rb, StringAlignment.Center); local.Add(new KeyValuePair<string, RectangleF>("tip_retry", rb));
                }
            }
            // The card and a full-window rectangle are registered after the step's buttons, so
            // clicks on blank parts of the card and on the dimmed backdrop each have their own
            // key.
            local.Add(new KeyValuePair<string, RectangleF>("tip_card", card));
            // 整个弹窗的空白处点一下 = 关弹窗
            local.Add(new KeyValuePair<string, RectangleF>("tip_bg", new RectangleF(0, 0, W, H)));
            foreach (var kv in local) _hit[kv.Key] = kv.Value;
        }

        private void StartPay()
        {
            // Tiers 0 to 4 take their fixed amount from TipAmt. Tier 5 starts at 0 and must pass
            // the custom-amount check below.
            double amount = _tipTier < 5 ? TipAmt[_tipTier] : 0;
            if (_tipTier == 5)
            {
                // The amount must parse and lie between 1 and 5000, and it is then rounded to 2
                // decimals, so "3.456" becomes 3.46 while "0.5" or "abc" is rejected.
                double v; if (!double.TryParse(_tbCustom.Text.Trim(), out v) || v < 1 || v > 5000) { _tipErr = "自定义金额请填 1 到 5000 之间的数字"; TipEvent("validation_error", null); Invalidate(); return; }
                amount = Math.Round(v, 2);
            }
            string name = _tbName.Text.Trim();
            if (name.Length < 1) { _tipErr = "写个名字吧，感谢墙上要显示"; TipEvent("validation_error", null); Invalidate(); return; }
            _tipName = name; _tipPaidName = name;
            string msg = _tbMsg.Text.Trim();
            // Switching to step 2 right away shows the "generating" placeholder while the order is
            // created in the background.
            _tipErr = null; _tipStep = 2; if (_tipQr != null) _tipQr.Dispose(); _tipQr = null;
            _tipGoalBefore = _cm != null ? Math.Round(CommunityData.N(CommunityData.Obj(_cm.Raw, "goal"), "pct")) : -1;
            Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_tip_pay" }, { "tier", _tipTier } });
            TipEvent("pay_start", new Dictionary<string, object> { { "tier", _tipTier } });
            Invalidate();
            // name, msg, amount and realm are copied into locals, so the worker uses the values at
            // click time even if the boxes change.
            string realm = _tipRealm;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null; Image qr = null; string order = null, host = null;
                // Tries each host in turn and stops at the first one that both creates the order
                // and returns a QR image. If all of them fail, err keeps the last host's error. If
                // there are no hosts, err and qr both stay null, which leads to step 4 with the
                // "no code" reason.
                foreach (string h in AppInfo.Hosts)
                {
                    try
                    {
                        var r = Pay.Create(h, name, amount, realm, msg);
                        order = CommunityData.S(r, "order");
                        qr = Pay.Qr(h, CommunityData.S(r, "code_url"));
                        host = h; err = null; break;
                    }
                    catch (WebException we)
                    {
                        // The using block disposes the error response. An HTTP status code is
                        // preferred over the exception text when one is present.
                        using (var resp = we.Response as HttpWebResponse)
                        err = resp != null ? "服务器返回 " + (int)resp.StatusCode : we.Message;
                        Log.Write("打赏下单失败 " + h + ": " + err);
                    }
                    catch (Exception e) { err = e.Message; Log.Write("打赏下单失败 " + h + ": " + e.Message); }
                }
                // Results are marshalled back to the UI thread before any dialog state is touched;
                // once the window's handle is gone, BeginInvoke throws and the result is dropped.
                try { BeginInvoke(new Action(() =>
                {
                    if (_tipStep != 2) return;   // 弹窗已经不在等这张单了：下单结果直接丢掉
                    // A missing QR counts as failure even without an error message. Step 4 offers
                    // the web fallback and a retry.
                    if (err != null || qr == null) { _tipStep = 4; _tipErr = "原因：" + (err ?? "没拿到支付码") + "。可以改用网页打赏，同样会上感谢墙。"; TipEvent("error", null); Invalidate(); return; }
                    // _tipAt starts the 2-hour validity clock at the moment the QR arrives.
                    // _tipHost is the host that created the order, and status checks go to it.
                    _tipQr = qr; _tipOrder = order; _tipHost = host; _tipAt = DateTime.Now;
                    TipEvent("qr_ready", new Dictionary<string, object> { { "o", order ?? "" } });
                    StartPoll();
                    Invalidate();
                })); } catch { }
            });
        }

        /// <summary>每 2 秒按单号查一次支付状态，到账后切到感谢页；支付码超过 2 小时就停。</summary>
        private void StartPoll()
        {
            // The timer is created once and its handler is reused. A WinForms timer ticks on the
            // UI thread, so the state checks here do not race with the dialog code.
            if (_payPoll == null)
            {
                _payPoll = new System.Windows.Forms.Timer { Interval = 2000 };
                _payPoll.Tick += delegate
                {
                    // Stops when there is no order, or when the dialog has moved to a step other
                    // than waiting (2) or closed (0), for example because it was reopened at step
                    // 1.
                    if (_tipOrder == null || (_tipStep != 2 && _tipStep != 0)) { _payPoll.Stop(); return; }
                    // After 2 hours, polling stops and the order is forgotten. The expiry message
                    // is shown only if the dialog is still on the QR step.
                    if ((DateTime.Now - _tipAt).TotalHours > 2) { _payPoll.Stop(); if (_tipStep == 2) { _tipStep = 4; _tipErr = "支付码已超过 2 小时。如果你已经付过，会自动上感谢墙；还没付的话点重试重新出码。"; Invalidate(); } _tipOrder = null; return; }
                    // Skips ticks while a status request is still running, so slow requests never
                    // overlap.
                    if (_pollBusy) return;
                    _pollBusy = true;
                    // Copies the order and host so the worker is not affected if the UI thread
                    // changes them.
                    string order = _tipOrder, host = _tipHost;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        string state = "";
                        try { state = Pay.Status(host, order); }
                        catch (Exception e) { int n = ++_pollErrs; if (n % 15 == 1) TipEvent("status_err", new Dictionary<string, object> { { "err", e.GetType().Name } }); }
                        finally { _pollBusy = false; }
                        if (state == "paid")
                        {
                            // 到账了 —— 不管弹窗开着还是已经点关了，都切到感谢页并停止查单
                            try { BeginInvoke(new Action(() =>
                            {
                                // Ignores a late result for an order that is no longer current, or
                                // when the dialog is showing something else.
                                if (_tipOrder != order || (_tipStep != 2 && _tipStep != 0)) return;
                                bool closed = _tipStep == 0;
                                _tipStep = 3; _payPoll.Stop(); _tipOrder = null;
                                if (closed) TipEvent("paid_after_close", null);
                                Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_tip_paid" }, { "tier", _tipTier } });
                                TipEvent("paid", new Dictionary<string, object> { { "tier", _tipTier } });
                                TipCta.Paid();
                                EnsureCommunity(true, true);
                                Invalidate();
                            })); } catch { }
                        }
                    });
                };
            }
            // Start runs on every call, including when the timer already exists from an earlier
            // order.
            _payPoll.Start();
        }
    }
}
