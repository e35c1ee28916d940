/*
 * Drives the launcher's community, news and routes pages, the tip jar and the route unlock against
 * the stub server that StubTest provides. Each test sets an identity and a language, then opens a
 * TrayContext on the Ui thread. It waits with Ui.Pump for private fields that background fetches
 * fill in, clicks the form's own hit ids, and reads state back by reflection. Payment and sign-in
 * are completed from outside through Server.MarkPaid and the stub login URL. Offline forces every
 * fetch against the first host to fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace DalvoVel.Tests
{
    public class PagesTests : StubTest
    {
        /// <summary>
        /// Points the first host at a local port where the test expects no server, and restores it
        /// in finally so later tests reach the stub even when the action throws.
        /// </summary>
        static void Offline(Action a)
        {
            string h = AppInfo.Hosts[0];
            AppInfo.Hosts[0] = "http://127.0.0.1:9";
            try { a(); } finally { AppInfo.Hosts[0] = h; }
        }

        [Fact]
        public void CommunityFeedGuildsVaultSloganAndRotatingQuotes()
        {
            AppTests.Identity(); L.Init("zh-CN");
            var cm = CommunityFeed.Fetch();
            var guilds = CommunityData.Obj(cm.Raw, "guilds");
            Assert.Equal(7, CommunityData.N(CommunityData.Obj(guilds, "counts"), "forever"));
            Assert.Contains(CommunityData.Arr(guilds, "items"), i => CommunityData.S(i, "u") == "/wow/guilds/51");
            Assert.Single(CommunityData.Arr(CommunityData.Obj(cm.Raw, "vault"), "items"));
            // Starts the slogan load in the background; the Pump below keeps the UI loop running
            // until the slogan includes both figures.
            BrandStats.EnsureAsync(null);
            Ui.Run(() => Ui.Pump(() => BrandStats.Slogan.Contains("30 万+") && BrandStats.Slogan.Contains("2000+")));
            Ui.Run(() =>
            {
                var app = AppTests.Open("community"); var f = Ui.Form(app);
                Ui.Pump(() => Ui.Get<CommunityData>(f, "_cm") != null);
                // A quote index above zero shows the rotating quotes advanced at least once; this
                // waits at most 10 s instead of the default 30 s.
                Ui.Pump(() => Ui.Get<int>(f, "_quoteIdx") > 0, 10000);
                Ui.End(app);
            });
        }

        [Fact]
        public void TipJarOrderShowsItsCodeStaysPendingAndThanksWhenPaid()
        {
            AppTests.Identity(); L.Init("zh-CN");
            Ui.Run(() =>
            {
                var app = AppTests.Open("community"); var f = Ui.Form(app);
                Ui.Pump(() => Ui.Get<CommunityData>(f, "_cm") != null);
                // Opening the tip jar puts it on step 1; choosing a tier and a name and then
                // paying creates an order and its QR image.
                Ui.Click(f, "tip_open");
                Assert.Equal(1, Ui.Get<int>(f, "_tipStep"));
                Ui.Click(f, "tier_1");
                Ui.Get<System.Windows.Forms.TextBox>(f, "_tbName").Text = "Aria";
                Ui.Click(f, "tip_pay");
                Ui.Pump(() => Ui.Get<string>(f, "_tipOrder") != null && Ui.Get<System.Drawing.Image>(f, "_tipQr") != null);
                string order = Ui.Get<string>(f, "_tipOrder");
                // Waiting 2.5 s while the order is still unpaid shows that polling keeps the jar
                // on step 2.
                var until = DateTime.Now.AddSeconds(2.5);
                Ui.Pump(() => DateTime.Now > until);
                Assert.Equal(2, Ui.Get<int>(f, "_tipStep"));
                // Marking the order paid on the stub lets the next status poll move the jar to
                // step 3.
                Server.MarkPaid(order);
                Ui.Pump(() => Ui.Get<int>(f, "_tipStep") == 3);
                Ui.End(app);
            });
        }

        [Fact]
        public void NewsShowsTodayClearsTheDotAndFallsBackToTheCacheOrAnError()
        {
            AppTests.Identity(); L.Init("zh-CN");
            Ui.Run(() =>
            {
                var app = AppTests.Open("news"); var f = Ui.Form(app);
                Ui.Pump(() => Ui.Get<Dictionary<string, object>>(f, "_news") != null);
                Assert.Equal(CheeseFeed.GameDay(), CommunityData.S(Ui.Get<Dictionary<string, object>>(f, "_news"), "gameDay"));
                // Painting the news page records today's game day as seen, so the private
                // NewsUnseen check, called by reflection, turns false.
                Ui.Draw(f).Dispose();
                Assert.Equal(CheeseFeed.GameDay(), app.Cfg.NewsSeen);
                Assert.False((bool)typeof(Launcher).GetMethod("NewsUnseen", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, null));
                Ui.End(app);
            });
            Offline(() =>
            {
                // With no server, Fetch still returns the two items fetched earlier in this test.
                Assert.Equal(2, Json.AsArray(CheeseFeed.Fetch()["items"]).Length);
                // After a fresh identity the same offline Fetch gives null, so the fallback
                // depends on state that Identity resets, and the page must show its error instead.
                AppTests.Identity();
                Assert.Null(CheeseFeed.Fetch());
                Ui.Run(() =>
                {
                    var app = AppTests.Open("news"); var f = Ui.Form(app);
                    Ui.Pump(() => Ui.Get<bool>(f, "_newsFailed"));
                    Ui.Draw(f).Dispose();
                    Ui.End(app);
                });
            });
        }

        [Fact]
        public void RoutesTabsSpecRankingSignInUnlockAndExpiredSession()
        {
            AppTests.Identity(); L.Init("zh-CN");
            Ui.Run(() =>
            {
                var app = AppTests.Open("routes"); var f = Ui.Form(app);
                Ui.Pump(() => Ui.Get<Dictionary<string, object>>(f, "_rtDgIdx") != null);
                Ui.Draw(f).Dispose();
                Assert.Equal("spec", Ui.Get<string>(f, "_rtOverlay"));   // no spec saved yet: the picker opens by itself
                // Picking spec 63 saves it to the config straight away.
                Ui.Click(f, "rt_pick|63");
                Assert.Equal("63", app.Cfg.MdtSpec);
                Ui.Click(f, "rt_dg|the-stonevault");   // no board for this spec: 404
                Ui.Pump(() => Ui.Get<string>(f, "_rtErr") != "");
                Ui.Draw(f).Dispose();
                // Exactly one board request shows that the 404 and the redraw after it caused no
                // retry.
                Assert.Equal(1, Server.Requests.Count(q => q.StartsWith("GET /api/wow/mdt/board/the-stonevault")));
                Ui.Click(f, "rt_dg|ara-kara");
                Ui.Pump(() => Ui.Get<Dictionary<string, object>>(f, "_rtBoard") != null);
                Assert.Equal(5, CommunityData.Arr(Ui.Get<Dictionary<string, object>>(f, "_rtBoard"), "entries").Count);

                Ui.Click(f, "rt_pay");   // signed out: pay starts sign-in
                Ui.Pump(() => Ui.Get<string>(f, "_rtLoginCode") != "");
                // Posting the login code to the stub completes sign-in from outside, as an
                // approving user would.
                using (var wc = new WebClient()) wc.UploadString(Server.Url + "/stub/login/" + Ui.Get<string>(f, "_rtLoginCode"), "");
                Ui.Pump(() => app.Cfg.Sess != "" && Ui.Get<Dictionary<string, object>>(f, "_rtBoard") != null);   // signing in reloads the board

                Ui.Click(f, "rt_pay");
                Ui.Pump(() => Ui.Get<string>(f, "_rtOrder") != "");
                string order = Ui.Get<string>(f, "_rtOrder");
                Assert.Equal("pending", Pay.Status(Server.Url, order));
                Assert.Equal("pay", Ui.Get<string>(f, "_rtOverlay"));

                Ui.Click(f, "rt_ov_x");
                // A session the server does not accept makes the next pay attempt clear it and
                // reopen the login overlay.
                app.Cfg.Sess = "expired";
                Ui.Click(f, "rt_pay");
                Ui.Pump(() => app.Cfg.Sess == "" && Ui.Get<string>(f, "_rtOverlay") == "login");
                Ui.End(app);
            });
        }

        [Fact]
        public void RouteUnlockInTraditionalChineseShowsTheKofiCodeAndPollsTheUnpaidOrder()
        {
            // In zh-TW the unlock goes through the Ko-fi overlay with its own code instead of the
            // pay overlay.
            AppTests.Identity(); L.Init("zh-TW");
            Ui.Run(() =>
            {
                var app = new TrayContext(true, Game(), false); var f = Ui.Form(app);
                // Presetting a session and a spec skips both the sign-in and the spec picker.
                app.Cfg.Sess = GuildTests.SignedIn().Sess; app.Cfg.MdtSpec = "63";
                // Waits for the startup run to finish before the routes tab is clicked.
                Ui.Pump(() => app.Last != null && !app.Busy);
                Ui.Click(f, "nav_routes");
                Ui.Pump(() => Ui.Get<Dictionary<string, object>>(f, "_rtBoard") != null);
                Ui.Click(f, "rt_pay");
                Ui.Pump(() => Ui.Get<string>(f, "_rtKfCode") != "");
                Assert.Equal("kofi", Ui.Get<string>(f, "_rtOverlay"));
                string order = Ui.Get<string>(f, "_rtOrder");
                // Waits until the form itself has polled the order's status at least once.
                Ui.Pump(() => Server.Requests.Contains("GET /api/wow/pay/status/" + order));
                Assert.Equal("pending", Pay.Status(Server.Url, order));
                Ui.End(app);
            });
        }

        [Fact]
        public void WithNoServerEachPageShowsItsOwnError()
        {
            AppTests.Identity(); L.Init("zh-CN");
            Offline(() => Ui.Run(() =>
            {
                var app = new TrayContext(true, Game(), false); var f = Ui.Form(app);
                Ui.Draw(f).Dispose();   // the community page starts its fetch
                Ui.Pump(() => Ui.Get<string>(f, "_cmErr") != null);
                Ui.Draw(f).Dispose();   // a repaint keeps the error and starts no new fetch
                Assert.NotNull(Ui.Get<string>(f, "_cmErr"));
                Ui.Click(f, "nav_routes");
                // The run started here fails offline, and the routes page must settle on failed
                // rather than stay loading.
                Ui.Pump(() => app.Last != null && !app.Busy);
                Assert.Equal(Outcome.Failed, app.Last.Kind);
                Ui.Pump(() => Ui.Get<bool>(f, "_rtFailed") && !Ui.Get<bool>(f, "_rtLoading"));
                Ui.Draw(f).Dispose();
                // Drawing after a failure must not start loading again.
                Assert.False(Ui.Get<bool>(f, "_rtLoading"));
                Ui.Click(f, "nav_news");
                Ui.Pump(() => Ui.Get<bool>(f, "_newsFailed") && !Ui.Get<bool>(f, "_newsLoading"));
                Ui.Draw(f).Dispose();
                Assert.False(Ui.Get<bool>(f, "_newsLoading"));
                // The remaining pages must draw offline without throwing.
                foreach (var p in new[] { "wow", "set" }) { Ui.Click(f, "nav_" + p); Ui.Draw(f).Dispose(); }
                Ui.End(app);
            }));
        }
    }
}
