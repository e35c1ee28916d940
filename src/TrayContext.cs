/*
 * Runs a Windows tray updater that finds a World of Warcraft install, keeps addons current, syncs
 * guild data and replaces its own executable. Several WinForms timers start checks: a periodic
 * timer, a poll for a release signal with a random delay, a watcher that reacts to new Wow
 * processes, and a guild timer. A request from a second process can also open the window. Every
 * check goes through CheckNow, which the _busy flag keeps to one at a time. CheckNow does the work
 * on a pool thread and posts the result back through the captured UI context to Done. Done updates
 * the tray and window, then applies a self-update either at once or later, when the window hides
 * or the app exits. Settings in _cfg are often changed on the worker thread, while Save calls are
 * posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DalvoVel {
    /// <summary>
    /// Application context that owns the tray icon and every timer, and lives for the whole process
    /// whether or not a window is shown.
    /// </summary>
    internal class TrayContext : ApplicationContext {
        private readonly NotifyIcon _tray;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly System.Windows.Forms.Timer _signal;
        private readonly System.Windows.Forms.Timer _gameWatch;
        private bool _signalBusy;
        /// <summary>
        /// UI-thread context captured in the constructor; every callback from a pool thread or file
        /// watcher marshals back through it before touching the tray, form or timers.
        /// </summary>
        private readonly System.Threading.SynchronizationContext _ui;
        private Launcher _form;
        private readonly Config _cfg;
        private string _root;
        /// <summary>
        /// Set by CheckNow and cleared only in Done, so it spans the whole background check; the
        /// signal poll and OnWindowHidden read it to stay out of the way.
        /// </summary>
        private volatile bool _busy;
        private readonly string _wowArg;          // 命令行的 --wow，会代替已保存的选择
        /// <summary>
        /// Only takes effect when combined with a manual check; timer, signal and game-triggered
        /// checks never force.
        /// </summary>
        private readonly bool _force;
        /// <summary>
        /// Shared by RestartAfterBadImage and FinishSelf so the repair balloon is shown at most
        /// once per process.
        /// </summary>
        private bool _selfFailShown;
        private SelfUpdate.Info _pendingSu;       // 正等窗口关掉再装的更新
        private readonly System.Windows.Forms.Timer _guildTimer;
        /// <summary>
        /// Set on the UI thread in RolledTick and cleared on the pool thread when the sync
        /// finishes.
        /// </summary>
        private volatile bool _rolledBusy;
        /// <summary>
        /// Written only in Done; GuildOn and the guild timer read the release from it.
        /// </summary>
        public Result Last;
        /// <summary>
        /// Wow process ids seen on the previous game-watch tick; only ids missing from this set
        /// count as a new game launch.
        /// </summary>
        private HashSet<int> _wowPids = new HashSet<int>();

        public TrayContext(bool showWindow, string wowArg, bool force) {
            _wowArg = wowArg; _force = force;
            // A WinForms synchronization context must exist before it is captured; otherwise Post
            // calls from pool threads would not come back to this thread.
            if (!(System.Threading.SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _ui = System.Threading.SynchronizationContext.Current; // 异步发版信号要回 UI 线程
            _cfg = Config.Load();
            _tray = new NotifyIcon { Icon = Program.AppIcon, Text = L.S("ObvoRia 更新器", "ObvoRia Updater"), Visible = true };
            BuildMenu();
            // When GI_UPDATER_DATA is set, the tray icon is hidden unless GI_UPDATER_TRAY is
            // exactly "1".
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GI_UPDATER_DATA"))
                && Environment.GetEnvironmentVariable("GI_UPDATER_TRAY") != "1") _tray.Visible = false;
            _tray.DoubleClick += (s, e) => ShowForm();
            _tray.BalloonTipClicked += (s, e) => ShowForm();
            // The first tick comes soon (3 s with a window, 60 s in background); after that each
            // tick switches to IntervalHours hours, e.g. IntervalHours 0 gives max(1,0)·3600·1000
            // = 3,600,000 ms.
            _timer = new System.Windows.Forms.Timer { Interval = showWindow ? 3000 : 60000 };
            _timer.Tick += (s, e) => {
                _timer.Interval = Math.Max(1, _cfg.IntervalHours) * 3600 * 1000;
                // Skips a tick that comes within 10 minutes (600,000 ms) of the last timer-started
                // check; the clock is not running before the first tick, so that one always
                // checks.
                if (_timerClock.IsRunning && _timerClock.ElapsedMilliseconds < 600000) return;
                _timerClock.Restart();
                CheckNow(false);
            };
            _timer.Start();
            int sigSec;
            // Poll interval comes from GI_UPDATER_SIGNAL_SEC; a missing, unparsable or below-5
            // value gives 300 seconds.
            if (!int.TryParse(Environment.GetEnvironmentVariable("GI_UPDATER_SIGNAL_SEC"), out sigSec) || sigSec < 5) sigSec = 300;
            _signal = new System.Windows.Forms.Timer { Interval = sigSec * 1000 };
            _signal.Tick += (s, e) => {
                // No poll while one is already running, while a check is running, or while a
                // delayed signal check is waiting.
                if (_signalBusy || _busy || _sigWait != null) return;
                _signalBusy = true;                       // 放后台下载，UI 线程不卡
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    bool changed = false;
                    // A Feed.Changed exception is swallowed, so a failed poll is treated as "no
                    // change".
                    try { changed = Feed.Changed(); } catch {}
                    // The busy flag is cleared back on the UI thread, so only that thread ever
                    // reads or writes it.
                    _ui.Post(delegate { _signalBusy = false; if (changed) OnSignal(); }, null);
                });
            };
            _signal.Start();
            // 启动时先取一遍指纹当基线
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { Feed.Changed(); } catch {} });
            // Polls every 15 seconds for new Wow processes so an update check runs right after the
            // game starts.
            _gameWatch = new System.Windows.Forms.Timer { Interval = 15000 };
            _gameWatch.Tick += delegate {
                HashSet<int> now = WowPids();
                // A game that keeps running does not trigger again. Because WowPids returns an
                // empty set when enumeration fails, processes still running after such a failure
                // look new on the next good tick.
                if (now.Any(id => !_wowPids.Contains(id))) {
                    Log.Write("检测到魔兽启动，立即检查更新");
                    CheckNow(false, "game");
                }
                _wowPids = now;
            };
            // Baseline taken at startup so a game that is already running does not cause a check
            // on the first tick.
            _wowPids = WowPids();
            _gameWatch.Start();
            int guildSec;
            // Guild interval comes from GI_UPDATER_GUILD_SEC, defaulting to 60 seconds when
            // missing, unparsable or below 2.
            if (!int.TryParse(Environment.GetEnvironmentVariable("GI_UPDATER_GUILD_SEC"), out guildSec) || guildSec < 2) guildSec = 60;
            _guildTimer = new System.Windows.Forms.Timer { Interval = guildSec * 1000 };
            _guildTimer.Tick += delegate { GuildTick(false); RolledTick(); };
            _guildTimer.Start();
            // 第二个进程想显示窗口时信号过来
            System.Threading.ThreadPool.RegisterWaitForSingleObject(Program.ShowSignal,
                delegate { _ui.Post(delegate { ShowForm(); }, null); }, null, -1, false);
            if (Program.Shot == null) SetupGate.ApplyOnStart(_cfg); // 截图模式不动用户的客户端设置
            // Startup telemetry records background mode, auto-start and the check interval in
            // hours.
            if (Program.Shot == null) Telemetry.Send("start", new Dictionary<string, object> {
                { "bg", showWindow ? 0 : 1 }, { "auto", _cfg.AutoStart ? 1 : 0 }, { "iv", _cfg.IntervalHours } });
            if (showWindow) ShowForm();
        }

        /// <summary>
        /// Measures the time since the last check started by the periodic timer; only the _timer
        /// tick restarts it.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _timerClock = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Non-null only while a delayed signal check is pending; the signal poll and OnSignal both
        /// do nothing while it is set.
        /// </summary>
        private System.Windows.Forms.Timer _sigWait;
        private int _sigWaitSec;                 // 本轮错峰等了多久（秒）——进结果记录

        /// <summary>收到发版信号：先随机等一会儿再查</summary>
        void OnSignal() {
            if (_sigWait != null) return;                              // 赶上正在等
            // Maximum delay comes from GI_UPDATER_JITTER_SEC; a missing, unparsable or negative
            // value gives 240, and 0 turns the delay off.
            int jit; if (!int.TryParse(Environment.GetEnvironmentVariable("GI_UPDATER_JITTER_SEC"), out jit) || jit < 0) jit = 240;
            // Random.Next excludes the upper bound, so with jit 240 the delay falls anywhere from
            // 0 to 240 seconds inclusive.
            int sec = jit == 0 ? 0 : _rnd.Next(0, jit + 1);
            if (sec == 0) { _sigWaitSec = 0; CheckNow(false, "signal"); return; } // 不用等就立即查
            Log.Write("收到发版信号，错峰 " + sec + " 秒后更新");
            // One-shot timer, e.g. a 90-second delay becomes an Interval of 90,000 ms.
            _sigWait = new System.Windows.Forms.Timer { Interval = sec * 1000 };
            _sigWait.Tick += delegate {
                // The timer stops, disposes itself and clears the field before checking, so a
                // later signal can start a fresh wait. The delay is left in _sigWaitSec for
                // CheckNow to record.
                _sigWait.Stop(); _sigWait.Dispose(); _sigWait = null;
                _sigWaitSec = sec; CheckNow(false, "signal");
            };
            try { _sigWait.Start(); }
            catch (System.ComponentModel.Win32Exception w) {
                // 定时器句柄建不出来就永远不会触发——放弃错峰直接查，以免发版信号被静默吞掉
                Log.Write("错峰定时器建不出来（" + w.Message + "），直接检查更新");
                try { _sigWait.Dispose(); } catch {}
                _sigWait = null; _sigWaitSec = 0; CheckNow(false, "signal");
            }
        }

        /// <summary>
        /// Called again after a language change; the new menu is attached before the old one is
        /// disposed, so the icon always has a menu.
        /// </summary>
        public void BuildMenu() {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add(L.S("打开 ObvoRia 更新器", "Open ObvoRia Updater"), null, delegate { ShowForm(); });
            m.Items.Add(L.S("立即检查更新", "Check for updates now"), null, delegate { CheckNow(true); });
            m.Items.Add(L.S("打开插件目录", "Open AddOns folder"), null, delegate { OpenAddOns(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(L.S("退出", "Exit"), null, delegate { ExitAll(); });
            ContextMenuStrip old = _tray.ContextMenuStrip;
            _tray.ContextMenuStrip = m;
            if (old != null) old.Dispose();
        }

        /// <summary>循环切换界面语言，然后重新检查</summary>
        public void CycleLang() {
            // Cycles zh-CN → zh-TW → en → zh-CN; any other current code goes to zh-CN.
            string next = L.Code == "zh-CN" ? "zh-TW" : L.Code == "zh-TW" ? "en" : "zh-CN";
            _cfg.Lang = next; _cfg.Save(); L.Init(next);
            _tray.Text = L.S("ObvoRia 更新器", "ObvoRia Updater");
            BuildMenu();
            CheckNow(true, "manual");                                  // 重新下载时装进新语言版
        }

        public Config Cfg { get { return _cfg; } }
        public string Root { get { return _root; } }
        public bool Busy { get { return _busy; } }

        void ShowForm() {
            // Closing the window can dispose it, so a new Launcher bound to this context replaces
            // a disposed one.
            if (_form == null || _form.IsDisposed) _form = new Launcher(this);
            _form.Show();
            if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
            if (!Launcher.Hidden) _form.Activate(); // 静默启动不抢焦点
        }

        /// <summary>
        /// A null root is saved to the config as an empty string, while _root itself stays null.
        /// </summary>
        public void SetRoot(string root) {
            _root = root; _cfg.WowRoot = root ?? ""; _cfg.Save();
        }

        /// <summary>最近一次检查结果里的公会清单</summary>
        public GuildManifest GuildOn {
            // Null until a check has produced a result that carries a release.
            get { return Last == null || Last.Rel == null ? null : Last.Rel.Guild; }
        }

        /// <summary>打开 RolledUp 开关时在后台同步一次</summary>
        public void RolledTick() {
            // The root is copied to a local so the background sync uses one value even if _root
            // changes.
            string root = _root;
            if (root == null || !_cfg.RolledUp || _rolledBusy) return;
            _rolledBusy = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                try { RetailRolled.Tick(root, _cfg, false); }
                catch (Exception e) { Log.Write("已 roll 到同步异常: " + e.Message); }
                // Placed after the catch, so the flag is cleared even when the sync throws.
                _rolledBusy = false;
            });
        }

        /// <summary>
        /// force is passed through to Guild.Tick; the guild timer and Done pass false.
        /// </summary>
        public void GuildTick(bool force) {
            GuildManifest m = GuildOn;
            string root = _root;
            SyncSvWatch(m, root);                       // 设置没开时这里就收掉，不留监听
            // The watcher sync runs before this guard, so it can tear down watchers even when no
            // guild sync starts.
            if (m == null || root == null || _guildBusy) return;
            _guildBusy = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                // The notify callback is called from the pool thread; it posts the balloon to the
                // UI thread and replaces an empty body with a default prompt.
                try { Guild.Tick(root, m, _cfg, force,
                    delegate(string t, string b) { _ui.Post(delegate { _tray.ShowBalloonTip(6000, t, b == "" ? L.S("点开看公会", "Open to see your guild") : b, ToolTipIcon.Info); }, null); }); }
                catch (Exception e) { Log.Write("公会异常: " + e.Message); }
                // The busy flag is cleared on the UI thread, and a visible window is repainted to
                // show the new guild data.
                _ui.Post(delegate { _guildBusy = false; if (_form != null && !_form.IsDisposed && _form.Visible) _form.Invalidate(); }, null);
            });
        }

        /// <summary>
        /// Guards GuildTick against overlapping syncs; it is set and cleared only on the UI thread.
        /// </summary>
        volatile bool _guildBusy;

        // ---- 公会存档上行 ----
        // 每个客户端 WTF/Account 目录一个监听，存档变了攒一秒再上传
        private System.Windows.Forms.Timer _svDebounce;
        /// <summary>
        /// The root currently being watched, or "" when watching is off; comparing against it makes
        /// repeated calls with unchanged settings do nothing.
        /// </summary>
        private string _svWatchKey = "";
        /// <summary>
        /// Watchers owned by this context; all of them are disabled and disposed whenever the watch
        /// key changes.
        /// </summary>
        private readonly List<FileSystemWatcher> _svWatch = new List<FileSystemWatcher>();

        void SyncSvWatch(GuildManifest m, string root) {
            // Watching is on only with a guild manifest, a root, GuildUp enabled and a non-empty
            // Sess; otherwise the key is "" and any existing watchers are removed.
            string key = m != null && root != null && _cfg.GuildUp && !string.IsNullOrEmpty(_cfg.Sess) ? root : "";
            if (key == _svWatchKey) return;
            foreach (FileSystemWatcher w in _svWatch) {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch {}
            }
            _svWatch.Clear(); _svWatchKey = key;
            if (key == "") return;
            // The debounce timer is created once and reused across rewatches. Each file event
            // restarts it, so a burst of writes leads to one upload 1 second after the last event.
            if (_svDebounce == null) {
                _svDebounce = new System.Windows.Forms.Timer { Interval = 1000 };
                _svDebounce.Tick += delegate {
                    _svDebounce.Stop();
                    string r = _root;
                    // The window is told about the change even when uploading is off.
                    if (_form != null && !_form.IsDisposed) _form.RmSvChanged();
                    // Conditions are checked again when the timer fires, because settings or the
                    // root can change during the one-second wait.
                    if (GuildOn == null || r == null || !_cfg.GuildUp) return;
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                        try { Guild.Up(r, _cfg); } catch (Exception e) { Log.Write("公会上行异常: " + e.Message); }
                    });
                };
            }
            // One watcher per client folder that has WTF/Account; clients without it are skipped,
            // and a watcher that fails to start is logged without stopping the others.
            foreach (string cl in Guild.Clients(root)) {
                string acct = System.IO.Path.Combine(cl, "WTF", "Account");
                if (!System.IO.Directory.Exists(acct)) continue;
                try {
                    var w = new FileSystemWatcher(acct, "GuildInsight.lua") {
                        IncludeSubdirectories = true,       // "<UID>/SavedVariables/GuildInsight.lua"
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                    // Watcher events arrive on other threads, so the timer restart is posted to
                    // the UI thread that owns the timer.
                    FileSystemEventHandler h = delegate { _ui.Post(delegate { _svDebounce.Stop(); _svDebounce.Start(); }, null); };
                    w.Changed += h; w.Created += h;
                    // Renamed uses a different delegate type, so it gets its own handler with the
                    // same body.
                    w.Renamed += delegate { _ui.Post(delegate { _svDebounce.Stop(); _svDebounce.Start(); }, null); };
                    w.EnableRaisingEvents = true;
                    _svWatch.Add(w);
                } catch (Exception e) { Log.Write("公会存档监听失败: " + e.Message); }
            }
            if (_svWatch.Count > 0) Log.Write("公会：监听存档变化（" + _svWatch.Count + " 个客户端）");
        }

        /// <summary>
        /// Collects ids of processes named "Wow" and disposes each Process handle. An exception
        /// leaves whatever ids were gathered before it.
        /// </summary>
        static HashSet<int> WowPids() {
            var s = new HashSet<int>();
            try { foreach (Process p in Process.GetProcessesByName("Wow")) { s.Add(p.Id); p.Dispose(); } }
            catch {}
            return s;
        }

        /// <summary>立即检查/下载最新 Gear，然后装好插件</summary>
        public void CheckNow(bool manual) { CheckNow(manual, manual ? "manual" : "timer"); }

        /// <summary>trig 记进检查结果的遥测</summary>
        public void CheckNow(bool manual, string trig) {
            // A call made while a check is running is dropped, not queued.
            if (_busy) return;
            _busy = true;
            // The periodic timer is stopped here and started again in Done, so its countdown
            // restarts after every check, whatever started it.
            _timer.Stop();
            // The window is captured at the start, and progress and results go to that instance.
            Launcher f = (_form != null && !_form.IsDisposed) ? _form : null;
            if (f != null) f.OnBusy();
            int waited = trig == "signal" ? _sigWaitSec : 0; if (trig == "signal") _sigWaitSec = 0; // 进结果记录后清掉
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                Result r = null;
                SelfUpdate.Info su = null;
                bool badImage = false;
                var sw = Stopwatch.StartNew();
                try {
                    // A --wow argument wins. Otherwise the saved root is used if it still
                    // normalizes, and if not, a search runs.
                    string root = (_wowArg != null) ? WowLocator.Normalize(_wowArg) : (WowLocator.Normalize(_cfg.WowRoot) ?? WowLocator.Find(_cfg));
                    // A root from --wow is kept in memory only; a found or saved root is written
                    // back through SetRoot.
                    _ui.Post(delegate { if (root != null) { if (_wowArg != null) _root = root; else SetRoot(root); }
                        if (f != null && !f.IsDisposed) f.OnRoot(root); }, null);
                    // Progress reports are posted to the captured window on the UI thread.
                    Action<int, string> prog = delegate(int p, string s) {
                        _ui.Post(delegate { if (f != null && !f.IsDisposed) f.OnProgress(p, s); }, null); };
                    if (root == null) {
                        FindDiag diag = WowLocator.LastDiag;
                        // Flavor diagnostics are gathered from the given path when --wow was used,
                        // or when a saved root no longer normalizes and the search found no
                        // flavors. For --wow a fresh FindDiag is used and then replaces LastDiag.
                        if (_wowArg != null || (!string.IsNullOrEmpty(_cfg.WowRoot) && WowLocator.Normalize(_cfg.WowRoot) == null && diag.Flavors.Count == 0)) {
                            FindDiag keep = _wowArg != null ? new FindDiag() : diag;
                            WowLocator.NoteFlavorsUp(_wowArg ?? _cfg.WowRoot, keep);
                            if (_wowArg != null) { WowLocator.LastDiag = keep; diag = keep; }
                        }
                        // A non-empty flavor text selects the "found WoW but no Retail" message
                        // instead of "not found".
                        string flav = diag != null ? diag.FlavorText() : "";
                        r = new Result { Kind = Outcome.Failed, Diag = diag != null ? diag.Compact() : null,
                            Message = flav != "" ? L.S("找到了魔兽世界，但只有 " + flav + "，没有正式服（_retail_）。ObvoRia 目前只支持正式服；正式服装在别处的话，点「更改」手动选择", "Found World of Warcraft, but only " + flav + " - no Retail (_retail_). ObvoRia supports Retail only; if Retail is elsewhere, click Change")
                                                   : L.S("没找到魔兽世界安装目录，请点下面「自动搜索」或「更改」手动选择", "World of Warcraft not found - click Auto search below, or Change to pick the folder") };
                        // One SoloFeed is shared so the release feed is fetched at most once for
                        // both the Forever and Titan lookups.
                        SoloFeed snoF = new SoloFeed();
                        Result forF = ForeverOnly(manual, prog, snoF);
                        if (forF != null) r = forF;
                        // Merging: a Forever result wins and the Titan message is appended to it.
                        // Titan's kind replaces the Forever kind when Titan failed or Forever was
                        // NotChosen. With no Forever result, Titan's result is used alone.
                        Result titF = TitanOnly(manual, prog, snoF);
                        if (titF != null) { if (forF == null) r = titF; else { r.Message += L.S("；", "; ") + titF.Message;
                            if (titF.Kind == Outcome.Failed || r.Kind == Outcome.NotChosen) r.Kind = titF.Kind; } }
                    } else {
                        // 首次运行时按本地有没有装 Gear 插件定下默认
                        if (_cfg.InstallGear < 0) { int g0 = Updater.LocalVersion(root) != "" ? 1 : 0;
                            _ui.Post(delegate { if (_cfg.InstallGear < 0) { _cfg.InstallGear = g0; _cfg.Save(); } }, null);
                            _cfg.InstallGear = g0; }
                        // force is true only when _force was given and the check is manual.
                        r = Updater.Run(root, _force && manual, prog, _cfg.InstallTomTom, _cfg.InstallMDT, _cfg.InstallMySlot, _cfg.InstallGear == 1, _cfg.GearEdition);
                        if (r.Kind == Outcome.Updated) UpdHist.Add("ObvoRia", r.Latest);
                        ForeverManifest fm = r.Rel != null ? r.Rel.Forever : null;
                        // The Forever client root is null when the release has no Forever
                        // manifest.
                        string cr = fm != null ? ForeverAddon.ClientRoot(root, _cfg, fm) : null;
                        // A true return means the addon choices changed, so the config is saved on
                        // the UI thread.
                        if (Program.ResolveAddonChoices(_cfg, root, cr, fm))
                            _ui.Post(delegate { _cfg.Save(); }, null);
                        if (_cfg.InstallForever && cr != null) ForeverStep(cr, fm, r, prog, manual);
                        TitanManifest tt = r.Rel != null ? r.Rel.Titan : null;
                        if (tt != null) { string ttr = TitanAddon.ClientRoot(root, _cfg, tt);
                            if (ttr != null) TitanStep(ttr, tt, r, prog, false); }
                        // The guild step falls back to the saved ForeverRoot when no Forever
                        // client root came from this release.
                        if (_cfg.InstallGuild && r.Rel != null && r.Rel.Guild != null) GuildStep(root, cr ?? _cfg.ForeverRoot, r.Rel.Guild, r, prog);
                        if (_cfg.InstallGear == 1) Board.SyncRetail(root, manual);
                        if (_cfg.InstallGear == 1) HudGoals.Sync(root, manual);
                    }
                } catch (Exception e) {
                    // Any failure in the steps above replaces the result with a failed one
                    // carrying the exception message.
                    r = new Result { Kind = Outcome.Failed, Message = "出错了：" + e.Message };
                    Log.Write("检查异常: " + e);
                    Telemetry.Error("check", e);
                    // A BadImageFormatException, thrown directly or as the inner exception, marks
                    // the updater's own code as damaged.
                    badImage = e is BadImageFormatException || e.InnerException is BadImageFormatException;
                }
                // A repair package is asked for only for a bad image, and only when
                // RepairAllowed's six-hour stamp allows it.
                try { su = SelfUpdate.Check(badImage && RepairAllowed()); }
                catch (Exception e) { Log.Write("更新器自升级检查异常: " + e.Message); }
                // 更新器自己的代码损坏了：没有定向修复包时重启重新加载
                if (badImage && (su == null || !su.Repair)) _ui.Post(delegate { RestartAfterBadImage(); }, null);
                // Records how long a signal-started check waited before running; it is 0 for other
                // triggers.
                if (r != null) { r.WaitSec = waited; }
                try { Telemetry.Check(r, trig, sw.ElapsedMilliseconds); } catch {}
                // Done is what clears _busy and restarts the periodic timer, so it is posted even
                // after an exception.
                _ui.Post(delegate { Done(r, f, su); }, null);
            });
        }

        /// <summary>公会插件步骤：失败只写日志</summary>
        void GuildStep(string root, string fvRoot, GuildManifest gm, Result r, Action<int, string> prog) {
            try {
                bool g, ok;
                // Returns a message to append (empty for none) and sets the two flags that drive
                // telemetry and history below.
                string gm_ = GuildAddon.Run(root, gm, prog, out g, out ok, fvRoot);
                if (gm_ != "") r.Message = r.Message + L.S("；", "; ") + gm_;
                // Telemetry reports 1 when ok is false; the history entry is added only when g is
                // true and ok is false.
                if (g || ok) Telemetry.Send("gins", new Dictionary<string, object> { { "ok", ok ? 0 : 1 }, { "to", gm.Version } });
                if (g && !ok) UpdHist.Add("GuildInsight", gm.Version);
                // The install balloon is shown only when no window is visible; an open window is
                // repainted instead.
                if (GuildAddon.JustInstalled) _ui.Post(delegate {
                    if (_form == null || _form.IsDisposed || !_form.Visible) {
                        try { _tray.ShowBalloonTip(8000, L.S("GuildInsight 公会插件装好了", "GuildInsight installed"),
                            L.S("进游戏输入 /gins 打开面板；车队、出货下线后自动同步到小程序「社区」", "Type /gins in game to open it"), ToolTipIcon.Info); } catch {}
                    } else _form.Invalidate(); }, null);
            } catch (Exception e) { Log.Write("公会插件步骤异常: " + e); Telemetry.Error("guild", e); }
        }

        /// <summary>无限插件步骤：失败只写日志</summary>
        void ForeverStep(string root, ForeverManifest fm, Result r, Action<int, string> prog, bool manual) {
            try {
                // The root is compared case-insensitively, and a different one is saved on the UI
                // thread.
                if (!string.Equals(_cfg.ForeverRoot, root, StringComparison.OrdinalIgnoreCase)) {
                    string fr0 = root; _ui.Post(delegate { _cfg.ForeverRoot = fr0; _cfg.Save(); }, null);
                }
                ForeverAddon.ReportScan(root, fm);
                bool g, ok;
                string fr = ForeverAddon.Run(root, fm, prog, out g, out ok);
                if (fr != "") r.Message = r.Message + L.S("；", "; ") + fr;
                if (g || ok) Telemetry.Send("fv", new Dictionary<string, object> { { "ok", ok ? 0 : 1 }, { "to", fm.Version }, { "solo", 0 } });
                if (g && !ok) UpdHist.Add("Forever", fm.Version);
                // The data, board and guide syncs run after the addon step whatever its outcome,
                // unless it threw.
                ForeverData.Sync(root, fm, _cfg, manual);
                Board.SyncForever(root, fm, manual);
                Guides.SyncForever(root, fm, manual);
            } catch (Exception e) {
                Log.Write("无限版步骤异常: " + e);
                Telemetry.Error("forever", e);
            }
        }

        // 没选过无限目录时，自动找无限客户端六小时最多一次
        System.Diagnostics.Stopwatch _fvClock = new System.Diagnostics.Stopwatch();

        /// <summary>没有正式服时单独找无限客户端</summary>
        Result ForeverOnly(bool manual, Action<int, string> prog, SoloFeed sf) {
            bool known = _cfg.ForeverRoot != "";
            // Without a saved Forever root, automatic searches run at most once per six hours
            // (21,600,000 ms); manual checks are never held back.
            if (!known && !manual && _fvClock.IsRunning && _fvClock.ElapsedMilliseconds < 21600000) return null;
            // The clock restarts on every search without a known root, manual ones included, so a
            // manual search also pushes back the next automatic one by six hours.
            if (!known) _fvClock.Restart();
            try {
                Release rel = sf.Get();
                // Get rethrows a cached feed error, which the catch below turns into a null
                // result.
                if (rel == null || rel.Forever == null) return null;
                ForeverManifest fm = rel.Forever;
                string root = ForeverAddon.LocateRoot(_cfg, fm);
                if (root == null) return null;
                if (Program.ResolveAddonChoices(_cfg, null, root, fm))
                    _ui.Post(delegate { _cfg.Save(); }, null);
                // The worker copy is set at once so later steps in this check see the new root;
                // the save is posted to the UI thread.
                if (!string.Equals(_cfg.ForeverRoot, root, StringComparison.OrdinalIgnoreCase)) {
                    string fr0 = root;
                    _cfg.ForeverRoot = fr0;
                    _ui.Post(delegate { _cfg.ForeverRoot = fr0; _cfg.Save(); }, null);
                }
                // With the Forever addon switched off, a NotChosen result tells the user the
                // client was found. The guild step still runs.
                if (!_cfg.InstallForever) {
                    Result nc = new Result { Kind = Outcome.NotChosen, Rel = rel, Latest = rel.Version,
                        Message = L.S("找到了《魔兽世界：无限》客户端 —— 到左侧「无限服」页打开「ObvoRia 无限版」的开关就会安装", "Found the WoW: Forever client - switch on ObvoRia Forever on the Forever page (left) to install it") };
                    if (_cfg.InstallGuild && rel.Guild != null) GuildStep(null, root, rel.Guild, nc, prog);
                    return nc;
                }
                ForeverAddon.ReportScan(root, fm);
                bool g, ok;
                string fr = ForeverAddon.Run(root, fm, prog, out g, out ok);
                if (g || ok) Telemetry.Send("fv", new Dictionary<string, object> { { "ok", ok ? 0 : 1 }, { "to", fm.Version }, { "solo", 1 } });
                if (g && !ok) UpdHist.Add("Forever", fm.Version);
                ForeverData.Sync(root, fm, _cfg, manual);
                Board.SyncForever(root, fm, manual);
                Guides.SyncForever(root, fm, manual);
                // Kind mapping: ok true gives Failed; otherwise g true gives Updated and false
                // gives Ok.
                Result r = new Result { Kind = ok ? Outcome.Failed : (g ? Outcome.Updated : Outcome.Ok), Rel = rel, Latest = rel.Version,
                    Message = fr != "" ? fr : L.S("《无限》版插件已是最新 ", "ObvoRia Forever is up to date: ") + fm.Version };
                if (_cfg.InstallGuild && rel.Guild != null) GuildStep(null, root, rel.Guild, r, prog);
                return r;
            } catch (Exception e) { Log.Write("单独找无限客户端失败: " + e.Message); return null; }
        }

        /// <summary>时光服版步骤：失败只写日志</summary>
        void TitanStep(string ttRoot, TitanManifest tm, Result r, Action<int, string> prog, bool solo) {
            if (ttRoot == null || tm == null) return;
            try {
                // noteTt becomes true when the Titan choice changed or the root differs
                // case-insensitively, so the config is saved at most once.
                bool noteTt = Program.ResolveTitanChoice(_cfg, ttRoot, tm);
                if (!string.Equals(_cfg.TitanRoot, ttRoot, StringComparison.OrdinalIgnoreCase)) {
                    _cfg.TitanRoot = ttRoot;
                    noteTt = true;
                }
                if (noteTt) _ui.Post(delegate { _cfg.Save(); }, null);
                // With the Titan addon off, only the reference price and observation syncs run.
                if (!_cfg.InstallTitan) { GPriceStep(ttRoot, tm); return; }
                bool g, ok;
                string tr = TitanAddon.Run(ttRoot, tm, prog, out g, out ok);
                // The separator is added only when there is already a message, since a solo result
                // starts empty.
                if (tr != "") r.Message = r.Message + (r.Message != "" ? L.S("；", "; ") : "") + tr;
                if (g || ok) Telemetry.Send("tt", new Dictionary<string, object> { { "ok", ok ? 0 : 1 }, { "to", tm.Version }, { "solo", solo ? 1 : 0 } });
                if (g && !ok) UpdHist.Add("Titan", tm.Version);
                // Only a solo run sets the result kind, using the same ok/g mapping as the Forever
                // step; otherwise the retail result keeps its kind.
                if (solo) r.Kind = ok ? Outcome.Failed : (g ? Outcome.Updated : Outcome.Ok);
                if (solo && tr == "") r.Message = L.S("时光服版插件已是最新 ", "ObvoRia Titan is up to date: ") + tm.Version;
                Board.SyncTitan(ttRoot, tm, false);
                GPriceStep(ttRoot, tm);
            } catch (Exception e) {
                Log.Write("时光服版步骤异常: " + e);
                Telemetry.Error("titan", e);
            }
        }

        /// <summary>G团参考价：跟随时光服插件代次同步。失败只写日志，不影响主更新。</summary>
        void GPriceStep(string ttRoot, TitanManifest tm) {
            // Each sync has its own try, so a failing price sync does not skip the observation
            // sync.
            try { TitanGPrice.Sync(ttRoot, tm, _cfg, false); }
            catch (Exception e) { Log.Write("G团参考价步骤异常: " + e.Message); Telemetry.Error("gprice", e); }
            try { TitanObs.Sync(ttRoot, tm, _cfg, false); }
            catch (Exception e) { Log.Write("时光服观测步骤异常: " + e.Message); }
        }

        /// <summary>单独找时光服客户端</summary>
        Result TitanOnly(bool manual, Action<int, string> prog, SoloFeed sf) {
            // Skipped when the Forever lookup never fetched the feed and no Titan root is saved. A
            // throttled Forever search therefore also suppresses a first Titan search.
            if (!sf.Tried && _cfg.TitanRoot == "") return null;
            try {
                Release rel = sf.Get();
                if (rel == null || rel.Titan == null) return null;
                string ttRoot = TitanAddon.LocateRoot(_cfg, rel.Titan);
                if (ttRoot == null) return null;
                // Starts as NotChosen with an empty message; the solo TitanStep fills in the kind
                // and message.
                Result r = new Result { Kind = Outcome.NotChosen, Rel = rel, Latest = rel.Version, Message = "" };
                TitanStep(ttRoot, rel.Titan, r, prog, true);
                if (!_cfg.InstallTitan) r.Message = L.S("找到了时光服客户端 —— 打开「ObvoRia 时光服版」的开关就会安装（左侧「时光服」页）",
                    "Found the Titan Reforged client - switch on ObvoRia Titan to install it");
                return r;
            } catch (Exception e) { Log.Write("单独找时光服客户端失败: " + e.Message); return null; }
        }

        /// <summary>检查完回到 UI 线程：更新托盘、窗口，处理更新器自升级</summary>
        void Done(Result r, Launcher f, SelfUpdate.Info su) {
            _busy = false;
            Last = r;
            _timer.Start();
            GuildTick(false);            // 检查完顺手对齐一次
            // Success kinds show the latest version in the tooltip; any other kind shows the
            // result message.
            string tip = "ObvoRia " + ((r.Kind == Outcome.Ok || r.Kind == Outcome.Updated || r.Kind == Outcome.Installed) ? (r.Latest + L.S(" · 已是最新", " · up to date")) : "· " + r.Message);
            // The tooltip is cut to 63 characters so it fits the tray tooltip.
            _tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            if (f != null && !f.IsDisposed) f.OnResult(r);
            if (Program.Shot != null && f != null) { // 截图模式：截完就退
                // For the guild page a forced guild sync runs synchronously so the screenshot
                // shows fresh data.
                if (Program.ShotPage == "guild" && GuildOn != null && _root != null) try { Guild.Tick(_root, GuildOn, _cfg, true, null); } catch {}
                f.SaveShot(Program.Shot, Program.ShotPage); ExitAll(); return; }
            bool visible = f != null && !f.IsDisposed && f.Visible;
            // The update balloon needs Notify enabled and no visible window.
            if (r.Kind == Outcome.Updated || r.Kind == Outcome.Installed) {
                if (_cfg.Notify && !visible) _tray.ShowBalloonTip(4000, L.S("ObvoRia 已更新", "ObvoRia updated"), r.Message, ToolTipIcon.Info);
            }
            if (r.Kind == Outcome.NeedAdmin && !visible)
                _tray.ShowBalloonTip(6000, L.S("ObvoRia 更新需要权限", "ObvoRia needs permission to update"), L.S("游戏装在受保护的目录里，点这里打开更新器，以管理员身份运行一次", "The game is in a protected folder. Click here and run the updater as administrator once."), ToolTipIcon.Warning);
            if (su != null) {
                // 窗口开着的话别在这一刻动自己，关窗时补装
                if (!visible || su.Repair) ApplySelfAsync(su);
                else {
                    // Logs once per version while the same update keeps waiting across checks.
                    if (_pendingSu == null || _pendingSu.Version != su.Version) Log.Write("更新器新版本 " + su.Version + " 已就绪：窗口开着，关窗后安装");
                    _pendingSu = su;
                    if (f != null) f.OnSelfUpdateAvailable(su.Version);
                }
            }
        }

        /// <summary>更新器自己的定向修复六小时最多一次</summary>
        internal static bool RepairAllowed() {
            try {
                // A stamp file in the temp folder limits repairs: within six hours of its last
                // write this returns false; otherwise it rewrites the stamp and returns true. Any
                // IO error gives false.
                string stamp = System.IO.Path.Combine(Path.GetTempPath(), "gi_updater_repair.txt");
                if (File.Exists(stamp) && (DateTime.Now - File.GetLastWriteTime(stamp)).TotalHours < 6) return false;
                File.WriteAllText(stamp, DateTime.Now.ToString("o"));
                return true;
            } catch { return false; }
        }

        /// <summary>更新器代码损坏：重启一次重新加载；六小时内再坏就只提示</summary>
        void RestartAfterBadImage() {
            string stamp = System.IO.Path.Combine(Path.GetTempPath(), "gi_updater_badimage.txt");
            try {
                // A second bad image within six hours of the last restart only shows the balloon,
                // so a damaged binary cannot cause a restart loop.
                if (File.Exists(stamp) && (DateTime.Now - File.GetLastWriteTime(stamp)).TotalHours < 6) {
                    if (!_selfFailShown) { _selfFailShown = true;
                        _tray.ShowBalloonTip(10000, L.S("ObvoRia 更新器需要修复", "ObvoRia Updater needs repair"), L.S("更新器文件损坏，请退出后重新下载最新版运行一次。", "The updater file is damaged. Exit, download the latest version and run it once."), ToolTipIcon.Warning); }
                    return;
                }
                // If the stamp cannot be written, the catch is skipped over and the restart still
                // happens.
                File.WriteAllText(stamp, DateTime.Now.ToString("o"));
            } catch {}
            Log.Write("更新器代码损坏（BadImageFormat），重启一次重新加载");
            try { Telemetry.Send("badimage_restart", new Dictionary<string, object> { { "v", AppInfo.Version } }); } catch {}
            // The icon is hidden before restarting so two icons never show, and it comes back if
            // Restart returns false.
            _tray.Visible = false;
            if (!Program.Restart(Application.ExecutablePath, "--background")) _tray.Visible = true;
        }

        /// <summary>更新器自升级：下载与替换文件放后台线程，重启回到 UI 线程。
        /// _selfApplying 防止重复进入</summary>
        bool _selfApplying;
        void ApplySelfAsync(SelfUpdate.Info su) {
            // _selfApplying is set and cleared only on the UI thread. Clearing _pendingSu keeps
            // OnWindowHidden and ExitAll from applying the same update again.
            if (_selfApplying) return;
            _selfApplying = true; _pendingSu = null;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string exe = null; string err = "";
                try { exe = SelfUpdate.Apply(su); err = SelfUpdate.LastError; }
                catch (Exception e) { Log.Write("更新器自升级异常: " + e.Message); err = e.GetType().Name; }
                _ui.Post(delegate {
                    _selfApplying = false;
                    FinishSelf(su, exe, err, true);
                }, null);
            });
        }

        /// <summary>换版结果上报一条；成功且 restart 时重启，否则新版下次启动生效</summary>
        bool FinishSelf(SelfUpdate.Info su, string exe, string err, bool restart) {
            // The telemetry "when" field is "bg" for a restart-after-apply and "exit" for the
            // apply done on exit.
            Telemetry.Send("self", new Dictionary<string, object> { { "to", su.Version }, { "ok", exe != null ? 1 : 0 },
                { "err", err }, { "when", restart ? "bg" : "exit" } });
            // A non-null exe path means the new version was installed.
            if (exe != null) {
                if (!restart) return true;
                _tray.Visible = false;
                if (!Program.Restart(exe, "--background")) _tray.Visible = true;   // 重启失败：把图标叫回来
                return true;
            }
            // The failure balloon is shown only in the restart path, and only once per process.
            if (!_selfFailShown && restart) {
                _selfFailShown = true;
                _tray.ShowBalloonTip(10000, L.S("ObvoRia 更新器需要修复", "ObvoRia Updater needs repair"),
                    L.S("请退出更新器，重新下载最新版并运行一次。插件自动更新仍可继续使用。", "Exit the updater, download the latest version, and run it once. Addon updates can still continue."), ToolTipIcon.Warning);
            }
            return false;
        }

        /// <summary>窗口关掉时把等着的自更新装掉</summary>
        public void OnWindowHidden() {
            // Does nothing while a check runs; the pending update stays and is tried on the next
            // hide or on exit.
            if (_pendingSu != null && !_busy) ApplySelfAsync(_pendingSu);
        }

        public void OpenAddOns() {
            try {
                // Opens Explorer only when a root is known and its AddOns folder exists; errors
                // are ignored.
                string a = _root != null ? Updater.AddOnsDir(_root) : null;
                if (a != null && Directory.Exists(a)) Process.Start("explorer.exe", "\"" + a + "\"");
            } catch {}
        }

        public void ExitAll() {
            // 退出前把攒下的自更新装掉；截图模式里不动
            if (_pendingSu != null && Program.Shot == null && !Uninstall.Removed) {
                try { ApplySelf(_pendingSu, false); } catch {}
            }
            _tray.Visible = false;
            _tray.Dispose();
            Application.Exit();
        }

        /// <summary>同步换掉更新器自己</summary>
        bool ApplySelf(SelfUpdate.Info su, bool restart) {
            _pendingSu = null;
            // Runs on the calling thread; ExitAll uses it so the replacement finishes before
            // Application.Exit.
            string exe = SelfUpdate.Apply(su);
            return FinishSelf(su, exe, SelfUpdate.LastError, restart);
        }

        /// <summary>
        /// Shared random source; only OnSignal uses it, on the UI thread.
        /// </summary>
        static readonly Random _rnd = new Random();

        /// <summary>一次检查里 feed 只拉一次</summary>
        public class SoloFeed {
            /// <summary>
            /// Holds either the fetched release or the fetch exception from the first Get.
            /// </summary>
            private bool _tried; private Release _rel; private Exception _err;
            public bool Tried { get { return _tried; } }
            public Release Get() {
                // Only the first call hits the feed. Later calls return the same release or
                // rethrow the same exception, and Tried reports whether a fetch was attempted.
                if (!_tried) { _tried = true; try { _rel = Feed.Latest(); } catch (Exception e) { _err = e; } }
                if (_err != null) throw _err; return _rel;
            }
        }
    }
}
