/*
 * Drives the tray program through its window inside the test process. Each test gives it a fresh
 * data folder with Identity, starts a TrayContext on a copied game folder, clicks controls by name
 * through Ui and pumps until background work settles. It then checks the saved config, files in
 * the game folder and private fields of the form. Open is the shared start-up path: construct,
 * wait for the first check, go to a page. Each windowed test ends with Ui.End. The last two tests
 * launch the built executable as a separate mono process with the same environment variables, to
 * check the screenshot and quiet-uninstall command lines.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace DalvoVel.Tests
{
    /// <summary>
    /// Inherits the server, Temp and Game from StubTest; each test that drives the window in this
    /// process wraps its body in Ui.Run.
    /// </summary>
    public class AppTests : StubTest
    {
        /// <summary>A fresh test identity (data folder) for one run of the tray program.</summary>
        internal static void Identity(bool setup = true)
        {
            // Each call points the data folder at a new temp directory, so config, history and
            // setup state from an earlier test are not seen.
            Environment.SetEnvironmentVariable("GI_UPDATER_DATA", Temp("app"));
            // Assigning null removes the variable; with setup false it is "0", and the first-use
            // test expects the consent overlay to show in that case.
            Environment.SetEnvironmentVariable("GI_UPDATER_SETUP", setup ? null : "0");
            SetupGate.ConfigExisted = false; SetupGate.FromAutostart = false;
            GuildAddon.JustInstalled = false;
            // A new unsignalled event, so a Set left over from another test cannot make a
            // background start show its window.
            Program.ShowSignal = new System.Threading.AutoResetEvent(false);
        }

        /// <summary>Starts the program with its window on a copy of the stand-in game, waits for the first check, and opens a page.</summary>
        internal static TrayContext Open(string page)
        {
            // The first argument true starts with the window shown; the background-start test
            // passes false and gets no form.
            var app = new TrayContext(true, Game(), false);
            var f = Ui.Form(app);
            // Waits until the first check has a result and no work is running, so page clicks do
            // not race it.
            Ui.Pump(() => app.Last != null && !app.Busy);
            Ui.Click(f, "nav_" + page);
            return app;
        }

        /// <summary>
        /// Renders the form to a bitmap, encodes it as PNG and returns a Base64 SHA-1 of the bytes;
        /// equal strings mean identical renderings, which lets the language test compare two
        /// screens.
        /// </summary>
        static string Pixels(Launcher f) { using (var b = Ui.Draw(f)) using (var m = new MemoryStream()) { b.Save(m, System.Drawing.Imaging.ImageFormat.Png); return Convert.ToBase64String(SHA1.Create().ComputeHash(m.ToArray())); } }

        [Fact]
        public void WindowSwitchesPagesMinimizesClosesAndCyclesLanguage()
        {
            Identity(); L.Init("zh-CN");
            string game = Game();
            Ui.Run(() =>
            {
                var app = new TrayContext(true, game, false);
                var f = Ui.Form(app);
                // Before any navigation the window opens on the community page.
                Assert.Equal("community", Ui.Get<string>(f, "_page"));
                Ui.Pump(() => app.Last != null && !app.Busy);
                Assert.True(app.Last.Rel != null, app.Last.Kind + " " + app.Last.Message + " " + L.Code);
                // Visits every nav button and ends back on community; each page must render
                // without throwing.
                foreach (var p in new[] { "wow", "forever", "titan", "news", "routes", "guild", "set", "community" })
                {
                    Ui.Click(f, "nav_" + p);
                    // The settings button is named nav_set but its page key is settings.
                    Assert.Equal(p == "set" ? "settings" : p, Ui.Get<string>(f, "_page"));
                    Ui.Draw(f).Dispose();
                }
                string zh = Pixels(f);
                // The language button cycles zh-CN, then zh-TW, then en, as the two asserts check.
                Ui.Click(f, "lang"); Assert.Equal("zh-TW", L.Code);
                Ui.Pump(() => !app.Busy);
                // Redrawing after the language switch must change the pixels.
                Assert.NotEqual(zh, Pixels(f));
                Ui.Click(f, "lang"); Assert.Equal("en", L.Code);
                Ui.Pump(() => !app.Busy);
                Ui.Click(f, "min");   // Xvfb has no window manager to iconify it; the click must not fail
                // Close only hides the window; the form stays alive behind the tray icon.
                Ui.Click(f, "close");
                Assert.False(f.Visible);
                Assert.False(f.IsDisposed);
                Ui.End(app);
            });
        }

        [Fact]
        public void FirstUseAsksForConsentThenInstallsAutostartAndUninstallEntry()
        {
            Identity(setup: false);
            // Turns autostart off first, so the IsOn checks below see only what the consent click
            // does.
            Startup.Set(false);
            Ui.Run(() =>
            {
                var app = new TrayContext(true, Game(), false);
                var f = Ui.Form(app);
                // With setup disabled by Identity(false), the consent overlay is up and autostart
                // is still off.
                Assert.True(Ui.Get<bool>(f, "SetupOverlayOn"));
                Assert.False(Startup.IsOn());
                // Accepting consent must, before any pumping, save Setup, hide the overlay, copy
                // the program to InstalledExe and register autostart and the uninstall entry.
                Ui.Click(f, "setup_go");
                Assert.True(app.Cfg.Setup);
                Assert.False(Ui.Get<bool>(f, "SetupOverlayOn"));
                Assert.True(File.Exists(AppInfo.InstalledExe));
                Assert.True(Startup.IsOn());
                Assert.True(Uninstall.IsRegistered());
                Ui.Pump(() => !app.Busy);
                // Autostart is turned off again so later tests start from off.
                Ui.End(app); Startup.Set(false);
            });
        }

        [Fact]
        public void SettingsTogglesAreSavedAndTheExtraAddonsComeWithTheNextCheck()
        {
            Identity(); L.Init("zh-CN");
            Ui.Run(() =>
            {
                var app = Open("set"); var f = Ui.Form(app); string game = app.Root;
                bool auto = app.Cfg.AutoStart;
                // One click each flips autostart, notify and the three extra-addon toggles, and
                // presses the interval plus button once.
                foreach (var id in new[] { "tg_auto", "tg_notify", "tg_tomtom", "tg_mdt", "tg_myslot", "int_plus" }) Ui.Click(f, id);
                var saved = Config.Load();
                Assert.Equal(!auto, saved.AutoStart);
                Assert.Equal(!auto, Startup.IsOn());
                Assert.True(saved.Notify && saved.InstallTomTom && saved.InstallMDT && saved.InstallMySlot);
                // After one plus click the saved interval must be 7 hours.
                Assert.Equal(7, saved.IntervalHours);
                Ui.Click(f, "nav_wow");
                Ui.Click(f, "pk_gear");   // choosing the main addon runs the check that brings the extras
                Ui.Pump(() => !app.Busy);
                foreach (var d in new[] { "TomTom", "MythicDungeonTools", "Myslot" })
                    Assert.True(File.Exists(Path.Combine(game, "_retail_", "Interface", "AddOns", d, d + ".toc")), d);
                // Each extra addon gets a .gi_3p.txt marker whose text begins with its version.
                Assert.StartsWith("v4.0.1", File.ReadAllText(Path.Combine(game, "_retail_", "Interface", "AddOns", "TomTom", ".gi_3p.txt")));
                Ui.End(app); Startup.Set(false);
            });
        }

        [Fact]
        public void UpdateButtonInstallsTheAddonAndTheForeverAndTitanSwitchesInstallTheirs()
        {
            Identity(); L.Init("zh-CN");
            Ui.Run(() =>
            {
                var app = Open("wow"); var f = Ui.Form(app); string game = app.Root;
                // pk_gear picks the main addon and starts the check that installs it.
                Ui.Click(f, "pk_gear");
                Ui.Pump(() => !app.Busy);
                Assert.Equal(Outcome.Installed, app.Last.Kind);
                Assert.Equal(Outcome.Installed, Ui.Get<Outcome>(f, "_kind"));
                // The installed version shows both on disk and in the tray icon's tooltip text.
                Assert.Equal("0.2.61", Updater.LocalVersion(game));
                Assert.Contains("0.2.61", Ui.Get<NotifyIcon>(app, "_tray").Text);
                // A second update with nothing newer must report UpToDate in the window.
                Ui.Click(f, "update");
                Ui.Pump(() => !app.Busy);
                Assert.Equal(Outcome.UpToDate, Ui.Get<Outcome>(f, "_kind"));

                Ui.Click(f, "nav_forever");
                Ui.Click(f, "fv_install");
                Ui.Pump(() => !app.Busy);
                Assert.Equal("1.4.0", ForeverAddon.InstalledVersion(game, app.Last.Rel.Forever));
                Ui.Click(f, "nav_titan");
                Ui.Click(f, "tt_install");
                Ui.Pump(() => !app.Busy);
                Assert.Equal("1.2.0", TitanAddon.InstalledVersion(game, app.Last.Rel.Titan));
                Ui.Click(f, "nav_wow");
                // HomeTipCount is non-public, so it is invoked by reflection; the zh-CN tip must
                // start with a count of 2.
                Assert.StartsWith("本月已帮你更新插件 2 次", (string)typeof(Launcher).GetMethod("HomeTipCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, null));
                Ui.End(app);
            });
        }

        [Fact]
        public void BackgroundStartShowsNoWindowUntilTheShowSignal()
        {
            Identity();
            Ui.Run(() =>
            {
                // false starts in the background: no form exists, and the timer runs at 60000 ms.
                var app = new TrayContext(false, Game(), false);
                Assert.Null(Ui.Form(app));
                Assert.Equal(60000, Ui.Get<Timer>(app, "_timer").Interval);
                ((System.Threading.EventWaitHandle)Program.ShowSignal).Set();
                // After ShowSignal is set, the window must be created and become visible.
                Ui.Pump(() => Ui.Form(app) != null && Ui.Form(app).Visible);
                Ui.End(app);
            });
        }

        [Fact]
        public void NewerUpdaterIsPutInPlaceAtExit()
        {
            Identity();
            // Site is one copy shared by all tests, so updater.json is restored in the finally
            // block.
            string json = Path.Combine(Site, "static", "data", "updater.json"), old = File.ReadAllText(json);
            // The newer updater is the 0.2.63 file with three bytes appended, so its content and
            // hash differ from that file.
            byte[] exe = File.ReadAllBytes(Path.Combine(Site, "wow", "dl", "DalvoVel-0.2.63.exe")).Concat(new byte[] { 1, 2, 3 }).ToArray();
            File.WriteAllBytes(Path.Combine(Site, "wow", "dl", "DalvoVel-0.2.64.exe"), exe);
            // Lowercase hex SHA-256 of the new bytes, written into updater.json with the version
            // and file name.
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(json, "{\"version\":\"0.2.64\",\"file\":\"DalvoVel-0.2.64.exe\",\"sha256\":\"" + sha + "\"}");
            // InstalledExe starts with other content, so a byte match at the end proves it was
            // replaced.
            File.WriteAllText(AppInfo.InstalledExe, "old");
            try
            {
                Ui.Run(() =>
                {
                    var app = new TrayContext(true, Game(), false);
                    var f = Ui.Form(app);
                    // Waits until the window records that 0.2.64 is ready; the installed bytes are
                    // checked only after the run has ended.
                    Ui.Pump(() => Ui.Get<string>(f, "_selfUpd") == "0.2.64");
                    Ui.End(app);
                });
                Assert.Equal(exe, File.ReadAllBytes(AppInfo.InstalledExe));
            }
            finally { File.WriteAllText(json, old); }
        }

        static int RunProgram(string data, params string[] args)
        {
            // Runs the built net48 exe under mono, wrapping each argument in double quotes so
            // paths with spaces stay one argument.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo, "src", "bin", "Debug", "net48", "DalvoVel.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false };
            // With UseShellExecute off, the child starts from this process's environment; these
            // entries point it at the test server and the given data folder.
            psi.EnvironmentVariables["GI_UPDATER_HOSTS"] = Server.Url;
            psi.EnvironmentVariables["GI_UPDATER_DATA"] = data;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Fails the test if the process runs longer than 120 seconds; otherwise returns its
            // exit code.
            using (var p = Process.Start(psi)) { Assert.True(p.WaitForExit(120000)); return p.ExitCode; }
        }

        [Fact]
        public void ShotWritesThePageAndUninstallQuietRemovesEverything()
        {
            // The PNG goes beside the data folder: data /tmp/dv-proc-1a2b3c4d gives
            // /tmp/dv-proc-1a2b3c4d/../dv-proc-1a2b3c4d.png.
            string data = Temp("proc"), png = Path.Combine(data, "..", Path.GetFileName(data) + ".png");
            Assert.Equal(0, RunProgram(data, "--wow", Game(), "--shot", png, "--page", "settings"));
            // The settings page screenshot must be 1080 pixels wide.
            using (var img = Image.FromFile(png)) Assert.Equal(1080, img.Width);

            // This process now uses the child's data folder, so Register and Startup.Set create
            // the entries the uninstall must remove.
            Environment.SetEnvironmentVariable("GI_UPDATER_DATA", data);
            Uninstall.Register(); Startup.Set(true);
            Assert.Equal(0, RunProgram(data, "--uninstall", "--quiet"));
            // A quiet uninstall exits 0 and removes the data folder, autostart and the uninstall
            // entry.
            Assert.False(Directory.Exists(data));
            Assert.False(Startup.IsOn());
            Assert.False(Uninstall.IsRegistered());
        }
    }
}
