/*
 * Draws the launcher's addon and settings toggle rows, turns mouse positions into hit ids, and
 * acts on left-button releases. The paint helpers call Hit with an id and a rectangle, and At
 * scales the mouse point by _s and asks HitPick to choose an id from _hit, so hover and click
 * results depend on the most recent paint. OnMouseUp first offers the click to several page
 * handlers. It then falls into a switch that flips config flags, saves, repaints and may start a
 * check. AutoFind and EnsureCommunity do their work on the thread pool and post results back with
 * BeginInvoke, guarded by the _searching/_busy and _cmLoading flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DalvoVel
{
    internal partial class Launcher : Form
    {
        /// <summary>
        /// Paints one addon row from left to right: hover card, 36px rounded icon, name, coloured
        /// chip, subtitle with an optional link, and a switch placed 70px from the right edge.
        /// Widths are capped against chipR, so long text is squeezed before it reaches the switch.
        /// For example, with r.X = 0 and width 500, tx = 22+36+14 = 72 and chipR = 430, so the name
        /// may take at most 430−12−72−60 = 286px.
        /// </summary>
        private void AddonRow(Graphics g, string id, RectangleF r, Image ic, string name, string sub,
            string chip, Color chipC, bool on, bool enabled, string linkId = null, string linkTxt = null, bool last = false)
        {
            RectangleF card = new RectangleF(r.X + 6, r.Y + 3, r.Width - 12, r.Height - 6);
            if (Hov(id) && enabled) Fill(g, card, 10, CCardHi);
            // 图标
            RectangleF ir = new RectangleF(r.X + 22, r.Y + (r.Height - 36) / 2f, 36, 36);
            if (ic != null)
            {
                // Saving and restoring the graphics state keeps the rounded clip from leaking into
                // the text and switch drawn afterwards.
                using (GraphicsPath gp = Round(ir, 8)) { GraphicsState st = g.Save(); g.SetClip(gp); g.DrawImage(ic, ir); g.Restore(st); }
                // When the row is off, a translucent dark layer is painted over the icon.
                if (!on) using (GraphicsPath gp = Round(ir, 8)) using (SolidBrush dim = new SolidBrush(Color.FromArgb(70, 20, 22, 28))) g.FillPath(dim, gp);
                using (GraphicsPath gp = Round(ir, 8)) using (Pen pe = new Pen(Color.FromArgb(40, 255, 255, 255))) g.DrawPath(pe, gp);
            }
            float tx = ir.Right + 14;
            float chipR = r.Right - 70;
            using (Font ft = F(15, true)) using (Font fs = F(12, false)) using (Font fc = F(11, true)) using (Font fl = F(12, true))
            {
                float hT = ft.GetHeight(g), hS = fs.GetHeight(g);
                // Centres the title line, a 4px gap and the subtitle line as one block inside the
                // row height.
                float ty = r.Y + (r.Height - hT - 4 - hS) / 2f;
                // The name width is held back by 60px so the chip keeps some room after it.
                float nw = Math.Min(WdBox(g, name, ft), chipR - 12 - tx - 60);
                TxtBox(g, name, ft, on ? CTxt : Color.FromArgb(205, 208, 216), new RectangleF(tx, ty, nw + 4, hT + 2), StringAlignment.Near);
                // The chip width is its text plus 10px of padding, limited to the space left after
                // the name and an 8px gap. If 24px or less remains, the chip is not drawn at all.
                float cw = Math.Min(WdBox(g, chip, fc) + 10, chipR - 12 - (tx + nw + 8));
                // The chip is 19px tall and centred on the title line, not on the whole row.
                if (cw > 24) { RectangleF cr = new RectangleF(tx + nw + 8, ty + (hT - 19) / 2f, cw, 19);
                    Fill(g, cr, 9.5f, Color.FromArgb(38, chipC)); TxtBox(g, chip, fc, chipC, cr, StringAlignment.Center); }
                float sy = ty + hT + 4;
                float sMax = chipR - 12 - tx;
                // With a link, the subtitle is shortened so the link text plus its gap fits before
                // chipR. Without one, the subtitle gets the full sMax width.
                if (linkId != null)
                {
                    float lw = WdBox(g, linkTxt, fl) + 2, sw2 = Math.Min(WdBox(g, sub, fs), sMax - lw - 8);
                    TxtBox(g, sub, fs, CFaint, new RectangleF(tx, sy, sw2 + 2, hS + 2), StringAlignment.Near);
                    RectangleF lr2 = new RectangleF(tx + sw2 + 6, sy, lw, hS + 2);
                    Hit(linkId, lr2);
                    TxtBox(g, linkTxt, fl, Hov(linkId) ? Color.White : CGold, lr2, StringAlignment.Near);
                }
                else TxtBox(g, sub, fs, CFaint, new RectangleF(tx, sy, sMax, hS + 2), StringAlignment.Near);
                // 开关
                RectangleF sw = new RectangleF(chipR, r.Y + r.Height / 2f - 12, 46, 24);
                // Switch track colour: dark when disabled, gold when on, grey when off.
                Fill(g, sw, 12, !enabled ? Color.FromArgb(40, 44, 52) : (on ? CGold : Color.FromArgb(58, 62, 72)));
                // The 18px knob sits 3px inside the 46px track. It is at sw.X+3 when off and at
                // sw.Right−21 (= sw.X+25) when on.
                using (SolidBrush br = new SolidBrush(enabled ? Color.White : Color.FromArgb(110, 110, 118))) g.FillEllipse(br, on ? sw.Right - 21 : sw.X + 3, sw.Y + 3, 18, 18);
                // Passing last = true leaves out the divider under the final row of a group.
                if (!last) using (Pen pe = new Pen(CLine)) g.DrawLine(pe, r.X + 22, r.Bottom, r.Right - 22, r.Bottom);
                Hit(id, card);
            }
        }

        /// <summary>
        /// Caches the installed guild addon version and re-reads it at most once every 5 seconds,
        /// since it is called from click handling. Any exception from the lookup stores an empty
        /// string, which callers treat as not installed.
        /// </summary>
        private string GuildVer()
        {
            if ((DateTime.Now - _guildVAt).TotalSeconds > 5)
            { _guildVAt = DateTime.Now; try { _guildV = GuildAddon.InstalledVersion(_root, _app.Cfg.ForeverRoot); } catch { _guildV = ""; } }
            return _guildV;
        }

        // 一行：标题 + 副标题 + 右侧开关，带 hover 质感
        private void Row(Graphics g, string id, float x, ref float y, float w,
            string title, string sub, bool on, float h = 72)
        {
            // The title and subtitle offsets were laid out for a 72px row. Taller rows shift them
            // down by half the extra height; for example, h = 96 gives extra = 12.
            float extra = (h - 72) / 2f;      // 高行时垂直居中
            RectangleF card = new RectangleF(x, y, w, h);
            Fill(g, card, 12, Hov(id) ? CCardHi : CCard);

            using (Font ft = F(15, true)) Txt(g, title, ft, CTxt, card.X + 20, card.Y + 14 + extra);
            using (Font fs = F(12, false)) Txt(g, sub, fs, CFaint, card.X + 20, card.Y + 40 + extra);

            // The 46×24 switch is centred vertically whatever h is.
            RectangleF sw = new RectangleF(card.Right - 70, card.Y + (h - 24) / 2f, 46, 24);
            Fill(g, sw, 12, on ? CGold : Color.FromArgb(58, 62, 72));
            using (SolidBrush br = new SolidBrush(Color.White)) g.FillEllipse(br, on ? sw.Right - 21 : sw.X + 3, sw.Y + 3, 18, 18);

            // The whole card is the click target for the toggle, not just the switch.
            Hit(id, card);
            // Moves the caller's y cursor down. Rows shorter than 72 get a 6px gap and others get
            // 12, so a default row advances y by 84.
            y += h + (h < 72 ? 6 : 12);
        }

        /// <summary>
        /// Divides the client-pixel point by the scale factor _s, so hit rectangles stay in
        /// unscaled layout units. An empty string means the point is on no registered target.
        /// </summary>
        private string At(Point p)
        {
            float mx = p.X / _s, my = p.Y / _s;
            return HitPick.At(_hit, mx, my);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string h = At(e.Location);
            // Repaints and swaps the cursor only when the hovered id changes, not on every mouse
            // move.
            if (h != _hover) { _hover = h; Cursor = h == "" ? Cursors.Default : Cursors.Hand; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != "")
            { _hover = ""; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a window drag. An empty hit id means background, and the
            // handler returns nothing else.
            if (e.Button != MouseButtons.Left) return;
            if (At(e.Location) == "")
            {
                // 无边框窗口：拖动空白处（WM_NCLBUTTONDOWN + HTCAPTION）；点中按钮的不会进这里
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 2, 0);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            string h = At(e.Location);
            // The order decides who gets the click. The setup handler always goes first, even over
            // the popup. The other handlers are skipped while the _mpOpen popup is showing. Most
            // are also skipped while a tip flow (_tipStep ≠ 0) is active, although the community
            // handler still runs then. The news and routes handlers run only on their own page.
            if (HandleSetupClick(h)) return;
            if (!_mpOpen && HandleCommunityClick(h)) return;
            if (!_mpOpen && _tipStep == 0 && HandleRosterMapClick(h)) return;
            if (!_mpOpen && _tipStep == 0 && HandleGuildClick(h)) return;
            if (!_mpOpen && _tipStep == 0 && HandleTitanClick(h)) return;
            if (!_mpOpen && _page == "news" && HandleNewsClick(h)) return;
            if (!_mpOpen && _tipStep == 0 && _page == "routes" && HandleRoutesClick(h)) return;

            // Reached only when none of the handlers above claimed the id. Unknown ids, including
            // "", fall through and do nothing.
            switch (h)
            {
                case "close": Close(); return;
                case "min": WindowState = FormWindowState.Minimized; return;
                case "lang":
                    _app.CycleLang();
                    // After switching language, if TitanNav is now false the titan page is left
                    // for the wow page.
                    if (_page == "titan" && !TitanNav) _page = "wow";
                    Invalidate(); return;
                case "nav_wow": _page = "wow"; Invalidate(); return;
                case "nav_forever": _page = "forever"; Invalidate(); return;
                case "nav_community": _page = "community"; EnsureCommunity(false, true); Invalidate(); return;
                // Opening news resets its scroll to the top before a possible refresh.
                case "nav_news": _page = "news"; _newsScroll = 0; EnsureNews(false); Invalidate(); return;
                case "nav_routes":
                    _page = "routes"; EnsureRoutes(false);
                    Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_rt_open" } });
                    Invalidate(); return;
                case "fv_site": OpenSite("/wow/en/forever", "upd_forever"); return;
                case "web": OpenSite(L.En ? "/wow/en" : "/", "upd_home"); return;
                case "nav_mp":
                    // An empty _mpKind opens the popup in its default form, while pk_guild_help
                    // below opens it as "gins".
                    _mpKind = ""; _mpOpen = true;
                    Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_mp" } });
                    Invalidate(); return;
                case "mp_close":
                // Clicking the popup's close button or its backdrop both close it and clear its
                // kind.
                case "mp_bg":
                    _mpOpen = false; _mpKind = ""; Invalidate(); return;
                case "pk_guild_help":
                    _mpKind = "gins"; _mpOpen = true;
                    Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_gins_help" } });
                    Invalidate(); return;
                case "nav_set":
                case "gotoset":
                    _page = "settings"; Invalidate(); return;
                case "upd_tipcta":
                    _tipCta = false;
                    Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_tip_cta" } });
                    // Hides the tip call-to-action, moves to the community page, starts a
                    // community load and opens the tip flow at its "changelog" entry.
                    _page = "community"; EnsureCommunity(false, true); OpenTip("changelog"); Invalidate(); return;
                case "home_tip": EnsureCommunity(false, false); OpenTip("home_status"); Invalidate(); return;
                case "pg_tip": OpenTip("progress"); Invalidate(); return;
                case "pg_x":
                    ProgressHide.Hide();
                    Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_pg_hide" } });
                    Invalidate(); return;
                case "pk_gear":
                    // While the lite edition is selected, the gear row switches back to full
                    // instead of toggling the install flag.
                    if (_app.Cfg.GearEdition == "lite") { SwitchEdition("full"); return; }
                    // InstallGear is stored as 1/0. A check starts only when it turns on and the
                    // app is not already busy.
                    _app.Cfg.InstallGear = _app.Cfg.InstallGear == 1 ? 0 : 1; _app.Cfg.Save(); Invalidate();
                    if (_app.Cfg.InstallGear == 1 && !_app.Busy) _app.CheckNow(true);
                    return;
                case "pk_lite":
                    if (_app.Cfg.GearEdition != "lite")
                    {
                        // Switching to lite needs a release record that includes a Lite package.
                        // Otherwise only a status message is shown.
                        if (_app.Last == null || _app.Last.Rel == null || _app.Last.Rel.Lite == null)
                        {
                            _status = L.S("ObvoRia Lite 暂时还拿不到，稍后再试", "ObvoRia Lite is not available yet");
                            _statusColor = CFaint; Invalidate(); return;
                        }
                        SwitchEdition("lite"); return;
                    }
                    // When lite is already selected, the lite row acts as the install on/off
                    // toggle, the same as pk_gear.
                    _app.Cfg.InstallGear = _app.Cfg.InstallGear == 1 ? 0 : 1; _app.Cfg.Save(); Invalidate();
                    if (_app.Cfg.InstallGear == 1 && !_app.Busy) _app.CheckNow(true);
                    return;
                case "pk_gear_ed": SwitchEdition(_app.Cfg.GearEdition == "lite" ? "full" : "lite"); return;
                case "pk_guild":
                    {
                        // The guild addon counts as available if the last release has a guild
                        // package, or if a version is already installed locally.
                        bool avail = (_app.Last != null && _app.Last.Rel != null && _app.Last.Rel.Guild != null && _app.Last.Rel.Guild.HasPackage) || GuildVer() != "";
                        if (!avail)
                        {
                            _status = L.S("GuildInsight 公会插件即将开放下载", "GuildInsight is coming soon");
                            _statusColor = CFaint; Invalidate(); return;
                        }
                        // GuildSet records that the user made an explicit choice, separate from
                        // the on/off value.
                        _app.Cfg.InstallGuild = !_app.Cfg.InstallGuild; _app.Cfg.GuildSet = true; _app.Cfg.Save(); Invalidate();
                        if (_app.Cfg.InstallGuild && !_app.Busy) _app.CheckNow(true);
                        return;
                    }
                case "fv_go":
                    Telemetry.Send("link", new Dictionary<string, object> { { "to", "upd_fv_go" } });
                    _page = "forever";
                    // Opening the Forever page also turns on Forever installs, but only when the
                    // client was found and the option was off.
                    if (_fvFound && !_app.Cfg.InstallForever)
                    { _app.Cfg.InstallForever = true; _app.Cfg.ForeverSet = true; _app.Cfg.Save(); }
                    // _fvAt goes back to DateTime.MinValue, so any elapsed-time comparison against
                    // it sees it as long expired.
                    _fvAt = DateTime.MinValue; Invalidate();
                    if (_fvFound && !_app.Busy) _app.CheckNow(true);
                    return;
                case "fv_install":
                    // Without a detected Forever client, nothing is changed and only a hint is
                    // shown.
                    if (!_fvFound)
                    {
                        _status = L.S("先装好《魔兽世界：无限》客户端", "Install the WoW: Forever client first");
                        _statusColor = CFaint; Invalidate(); return;
                    }
                    if (!_app.Cfg.InstallForever)
                    { _app.Cfg.InstallForever = true; _app.Cfg.ForeverSet = true; _app.Cfg.Save(); }
                    _fvAt = DateTime.MinValue; Invalidate();
                    if (!_app.Busy) _app.CheckNow(true);
                    return;
                case "pk_forever":
                    {
                        // Availability here depends only on the release record; an existing local
                        // install does not count, unlike the guild check.
                        bool avail = _app.Last != null && _app.Last.Rel != null && _app.Last.Rel.Forever != null;
                        if (!avail)
                        {
                            _status = L.S("《无限》版插件即将开放下载", "ObvoRia Forever is coming soon");
                            _statusColor = CFaint; Invalidate(); return;
                        }
                        _app.Cfg.InstallForever = !_app.Cfg.InstallForever; _app.Cfg.ForeverSet = true; _app.Cfg.Save(); Invalidate();
                        if (_app.Cfg.InstallForever && !_app.Busy) _app.CheckNow(true);
                        return;
                    }
                case "update":
                    // Ignored while a job runs. If the last outcome was NeedAdmin, the app
                    // relaunches elevated instead of retrying.
                    if (_busy) return;
                    if (_kind == Outcome.NeedAdmin) { Program.RelaunchAsAdmin(); return; }
                    _app.CheckNow(true); return;
                case "opendir": _app.OpenAddOns(); return;
                case "change": PickDir(); return;
                case "autofind": AutoFind(); return;
                case "changelog": OpenSite("/wow/en/changelog", "upd_changelog"); return;
                case "site": OpenSite(L.En ? "/wow/en" : "/", "upd_settings"); return;
                case "log":
                    // The data directory path is quoted so spaces survive. A failure to start
                    // Explorer is ignored.
                    try { Process.Start("explorer.exe", "\"" + AppInfo.DataDir + "\""); } catch { }
                    return;
                case "uninstall":
                    if (_busy) return;
                    // The app exits only when the uninstall returns 0.
                    if (Uninstall.Run(false, this) == 0) _app.ExitAll();
                    return;
                case "tg_auto":
                    // SetupGate.Grant is called after saving, with the updated config.
                    _app.Cfg.AutoStart = !_app.Cfg.AutoStart; _app.Cfg.Save(); SetupGate.Grant(_app.Cfg); Invalidate(); return;
                case "tg_notify":
                    _app.Cfg.Notify = !_app.Cfg.Notify; _app.Cfg.Save(); Invalidate(); return;
                case "tg_tomtom":
                    _app.Cfg.InstallTomTom = !_app.Cfg.InstallTomTom; _app.Cfg.Save(); Invalidate(); return;
                case "tg_mdt":
                    _app.Cfg.InstallMDT = !_app.Cfg.InstallMDT; _app.Cfg.Save(); Invalidate(); return;
                case "tg_myslot":
                    _app.Cfg.InstallMySlot = !_app.Cfg.InstallMySlot; _app.Cfg.Save(); Invalidate(); return;
                case "tg_rolled":
                    _app.Cfg.RolledUp = !_app.Cfg.RolledUp; _app.Cfg.Save(); Invalidate();
                    Telemetry.Send("rr_opt", new Dictionary<string, object> { { "on", _app.Cfg.RolledUp ? 1 : 0 } });
                    // Turning the option on also forces the next rolled run and triggers it at
                    // once.
                    if (_app.Cfg.RolledUp) { RetailRolled.ForceNext(); _app.RolledTick(); }
                    return;
                case "tg_fvup":
                    _app.Cfg.UploadForever = !_app.Cfg.UploadForever; _app.Cfg.Save(); Invalidate();
                    Telemetry.Send("fv_up", new Dictionary<string, object> { { "opt", _app.Cfg.UploadForever ? 1 : 0 } });
                    return;
                case "int_minus":
                    // The interval is clamped to 1–24 hours. Minus at 1 stays at 1, and plus at 24
                    // stays at 24.
                    _app.Cfg.IntervalHours = Math.Max(1, _app.Cfg.IntervalHours - 1); _app.Cfg.Save(); Invalidate(); return;
                case "int_plus":
                    _app.Cfg.IntervalHours = Math.Min(24, _app.Cfg.IntervalHours + 1); _app.Cfg.Save(); Invalidate(); return;
            }
        }

        /// <summary>
        /// Opens the URL through the shell's default handler. Errors are swallowed, so a failed
        /// launch is silent.
        /// </summary>
        private static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Searches for the game in the background and refuses to start while a search or another
        /// job is running. _searching and _busy stay set until the result is posted back to the UI
        /// thread.
        /// </summary>
        private void AutoFind()
        {
            if (_searching || _app.Busy) return;
            _searching = true;
            _busy = true;
            _progress = 0;
            _status = L.S("正在搜索魔兽世界安装目录…", "Searching for World of Warcraft…");
            _statusColor = CTxt;
            Invalidate();
            ThreadPool.QueueUserWorkItem(delegate
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                FindDiag fd = new FindDiag(); WowLocator.LastDiag = fd;
                // Progress messages from the search are posted to the UI thread as status text. If
                // the search throws, the error is reported and an empty result list is used.
                List<string> found; try { found = WowLocator.SearchAll(s => BeginInvoke(new Action(() => { _status = s; Invalidate(); })), 25000, fd); }
                catch (Exception ex) { Telemetry.Error("find", ex); found = new List<string>(); }
                // Reports the result count, the elapsed milliseconds and the compact diagnostics.
                Telemetry.Send("find", new Dictionary<string, object> { { "n", found.Count }, { "ms", sw.ElapsedMilliseconds }, { "nf", fd.Compact() } });
                // The flavour text is computed on the worker thread, before posting, and captured
                // for the UI callback.
                string ffl = fd.FlavorText();
                // BeginInvoke throws once the window's handle is gone (closed meanwhile): nobody
                // waits for the result then.
                try { BeginInvoke(new Action(() =>
                {
                    _searching = false;
                    _busy = false;
                    // With no results, the message depends on whether other game flavours were
                    // found, so the user learns that only Retail is supported.
                    if (found.Count == 0)
                    {
                        _status = ffl != ""
                            ? L.S("只找到 " + ffl + "，没有正式服。ObvoRia 目前只支持正式服；正式服装在别处请点「更改」", "Only found " + ffl + " - no Retail. ObvoRia supports Retail only; click Change if Retail is elsewhere")
                            : L.S("没搜到魔兽世界，请点「更改」手动选择「World of Warcraft」文件夹", "World of Warcraft not found - click Change and pick the World of Warcraft folder");
                        _statusColor = CBad;
                        Invalidate();
                        return;
                    }
                    // The first result becomes the root and a check starts. Any extra results are
                    // only logged.
                    _app.SetRoot(found[0]);
                    OnRoot(found[0]);
                    _page = "wow";
                    _app.CheckNow(true);
                    if (found.Count > 1) Log.Write("找到多个魔兽目录，用了 " + found[0]);
                })); } catch { }
            });
        }

        // 手动选目录后兜一层：若它或其上几层是客户端根目录（有 _forever_ 等），直接当作无限版记入配置
        private static string ForeverRootFrom(string p)
        {
            // Cleans the path (whitespace, surrounding quotes, trailing separators), then tests
            // the folder and up to five parents, six directories in all. It returns the first one
            // where ForeverAddon.Flavors finds anything, and returns null when none match or an
            // exception occurs.
            try
            {
                string r = p.Trim().Trim('"');
                var di = new DirectoryInfo(r.TrimEnd('\\', '/'));
                for (int i = 0; i < 6 && di != null; i++, di = di.Parent)
                    if (di.Exists && ForeverAddon.Flavors(di.FullName).Count > 0) return di.FullName;
            }
            catch { }
            return null;
        }

        private void PickDir()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog
            {
                Description = L.S("请选择「World of Warcraft」文件夹（里面有 _retail_ 或 _forever_ 的那一层）",
                    "Select the World of Warcraft folder (the one that contains _retail_ or _forever_)"),
                ShowNewFolderButton = false,
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Normalize returning null means the choice was not a valid Retail folder, so the
                // Forever fallback is tried.
                string norm = WowLocator.Normalize(dlg.SelectedPath);
                if (norm == null)
                {
                    // 用户可能直接选了客户端根目录（里面有 _forever_/_retail_）：识别成无限版
                    string fr = ForeverRootFrom(dlg.SelectedPath);
                    if (fr != null)
                    {
                        // Only ForeverRoot is stored on this path; the Retail root is left
                        // unchanged.
                        _app.Cfg.ForeverRoot = fr; _app.Cfg.Save();
                        Log.Write("手动指定无限客户端目录：" + fr);
                        _page = "wow"; Invalidate(); _app.CheckNow(true);
                        return;
                    }
                    // Neither Retail nor Forever was recognised, so the user is warned and the
                    // dialog ends with no config change.
                    MessageBox.Show(this,
                        L.S("这个文件夹里没找到 _retail_\\Wow.exe，也没有 _forever_ 等客户端。\n请选「World of Warcraft」那一层文件夹。",
                            "No _retail_\\Wow.exe or _forever_ client in this folder.\nPlease select the World of Warcraft folder itself."),
                        L.S("目录不对", "Wrong folder"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // 用户手动选了（常装在非默认盘的）魔兽目录，直接认，并开始检测
                _app.SetRoot(norm);
                OnRoot(norm);
                _page = "wow";
                _app.CheckNow(true);
            }
        }

        /// <summary>
        /// Adds the action under key "a". A dictionary passed in is modified in place, not copied.
        /// </summary>
        private void CommunityEvent(string action, Dictionary<string, object> extra = null)
        {
            var p = extra ?? new Dictionary<string, object>(); p["a"] = action;
            Telemetry.Send("community", p);
        }
        private void TipEvent(string action, Dictionary<string, object> extra = null)
        {
            // Like CommunityEvent, but also records the current tip step, and the entry name when
            // it is not empty.
            var p = extra ?? new Dictionary<string, object>(); p["a"] = action;
            p["step"] = _tipStep;
            if (_tipEntry != "") p["en"] = _tipEntry;
            Telemetry.Send("tip", p);
        }
        private static string TipName(int i)
        {
            // Indexes 0–4 are fixed tiers; any other index, including negatives, is labelled as a
            // custom amount.
            switch (i) { case 0: return L.S("请作者喝杯奶茶", "Buy the dev a tea");
                case 1: return L.S("给服务器续一口气", "Keep the servers alive");
                case 2: return L.S("催一个新功能", "Fund a new feature");
                case 3: return L.S("成为守护者", "Become a Guardian");
                case 4: return L.S("殿堂守护者", "Hall of Guardians");
                default: return L.S("自定义金额", "Custom amount"); }
        }
        /// <summary>
        /// Looks up the class colour case-insensitively by upper-casing the key. Null or unknown
        /// keys fall back to the normal text colour.
        /// </summary>
        private Color Cls(string c)
        { Color k; return c != null && ClsColor.TryGetValue(c.ToUpperInvariant(), out k) ? k : CTxt; }

        private void WowIcon(Graphics g, string key, RectangleF r)
        {
            Image ic = Program.Ico(key);
            if (ic == null) return;
            // The corner radius is a sixth of the width, but at least 3. A 24px icon gets 4 and a
            // 12px icon gets 3.
            using (GraphicsPath gp = Round(r, Math.Max(3, r.Width / 6f)))
            {
                GraphicsState st = g.Save(); g.SetClip(gp); g.DrawImage(ic, r); g.Restore(st);
                using (Pen pe = new Pen(Color.FromArgb(150, 201, 164, 74), 1)) g.DrawPath(pe, gp);
            }
        }

        /// <summary>
        /// Skips the call while a load is running. The "view" event is sent once per launcher, and
        /// only when view is true. Data younger than 10 minutes is reused unless force is set.
        /// Fetch errors are kept in _cmErr and do not throw, and a success reports guild, vault and
        /// supporter totals.
        /// </summary>
        private void EnsureCommunity(bool force, bool view = true)
        {
            if (_cmLoading) return;
            if (view && !_cmViewSent)
            { _cmViewSent = true; CommunityEvent("view"); }
            if (!force && _cm != null && (DateTime.Now - _cmAt).TotalMinutes < 10) return;
            _cmLoading = true; _cmErr = null;
            ThreadPool.QueueUserWorkItem(delegate
            {
                CommunityData d = null; string err = null;
                try { d = CommunityFeed.Fetch(); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _cmLoading = false;
                        if (d != null)
                        {
                            _cm = d; _cmAt = DateTime.Now;
                            var gg = CommunityData.Obj(d.Raw, "guilds") as Dictionary<string, object>;
                            var vv = CommunityData.Obj(d.Raw, "vault") as Dictionary<string, object>;
                            // Missing guilds or vault sections count as 0. The totals are cast to
                            // int for the event.
                            CommunityEvent("loaded", new Dictionary<string, object> { { "guilds", gg != null ? (int)CommunityData.N(gg, "total") : 0 }, { "vault", vv != null ? (int)CommunityData.N(vv, "total") : 0 }, { "supporters", (int)CommunityData.N(d.Raw, "people") } });
                        }
                        else _cmErr = err;
                        Invalidate();
                    }));
                }
                catch { _cmLoading = false; }
            });
            // The quote timer is created on the first call that gets past the cache check. It
            // advances every 6 seconds, but only while the community page is visible and no tip
            // flow is open.
            if (_quoteTimer == null)
            {
                _quoteTimer = new System.Windows.Forms.Timer { Interval = 6000 };
                _quoteTimer.Tick += delegate
                {
                    if (_page == "community" && Visible && _tipStep == 0)
                    { _quoteIdx++; Invalidate(); }
                };
                _quoteTimer.Start();
            }
        }

        /// <summary>
        /// Hero cards use stronger accent alpha (54 vs 30 for the fill, 78 vs 42 for the border), a
        /// 24° gradient instead of a vertical one, and a thicker, brighter top highlight inset 18px
        /// from each corner.
        /// </summary>
        private void CommunityCard(Graphics g, RectangleF c, Color accent, bool hero)
        {
            // 玻璃卡片：渐变面板 + 细边框 + 顶缘光
            Color a = Color.FromArgb(hero ? 54 : 30, accent.R, accent.G, accent.B);
            using (GraphicsPath gp = Round(c, 14))
            using (LinearGradientBrush g2 = new LinearGradientBrush(c,
                a, Color.FromArgb(24, 27, 34), hero ? 24f : 90f))
                g.FillPath(g2, gp);
            Stroke(g, c, 14, Color.FromArgb(hero ? 78 : 42, accent.R, accent.G, accent.B));
            using (Pen gl = new Pen(Color.FromArgb(hero ? 170 : 105, accent.R, accent.G, accent.B), hero ? 2 : 1.4f))
                g.DrawLine(gl, c.X + 18, c.Y + 1, c.Right - 18, c.Y + 1);
        }
    }
}
