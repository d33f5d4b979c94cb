/*
 * Tests of the login screen's surroundings: theme and culture switching, footer and logo links,
 * the market-timings toggle, the storage quota prompt, the out-of-browser update check, error
 * reporting and the main page's animated starfield. Anything that touches the plug-in's objects
 * runs through PluginHost.Invoke on its UI thread. Reflection is used to reach types of the loaded
 * application and its IxtaVelCommon assembly. Several tests call Restart or Site.ClearStorage to
 * show what survives between sessions.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Host;
using IxtaVel.Server;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 12 to 20 of README's list.</summary>
    public class ScreenTests
    {
        /// <summary>
        /// Joins the Source of every merged resource dictionary, in order and separated by spaces;
        /// it is read inside Invoke because the application's resources belong to the UI thread.
        /// </summary>
        static string Themes() =>
            PluginHost.Invoke(() => string.Join(" ", Application.Current.Resources.MergedDictionaries.Select(d => d.Source.OriginalString)));

        /// <summary>
        /// Builds the expected list in the same order. For example, Theme("Themes", "BlueTheme")
        /// gives "/Themes;component/ColorsBlueTheme.xaml /Themes;component/BrushesBlueTheme.xaml …"
        /// through to SliderBlueTheme.xaml.
        /// </summary>
        static string Theme(string package, string variant) =>
            string.Join(" ", new[] { "Colors", "Brushes", "Button", "Slider" }.Select(f => "/" + package + ";component/" + f + variant + ".xaml"));

        [Fact]
        public void ThemeSwitchLoadsTheOtherThemeAndEnablesTheForm()
        {
            using (Site site = Site.Start())
            {
                // The trailing newline requires that nothing else follows the caption on the
                // button's dump line.
                Assert.Contains("btnLogin \"Login\"\n", site.Run("select cbTheme ThemesGreen.xap", "wait", "dump"));
                Assert.Equal(Theme("ThemesGreen", ""), Themes());

                // One LoadXap loads a package, then another.
                var loaded = new List<string>();
                object loadXap = null;
                PluginHost.Invoke(() =>
                {
                    // LoadXap is found by name in the application's assembly, so the handler is
                    // built by Delegate.CreateDelegate over the lambda's Target and Method to
                    // match an event type unknown at compile time.
                    Type type = Application.Current.GetType().Assembly.GetType("IxtaVel.LoadXap");
                    loadXap = Activator.CreateInstance(type);
                    EventInfo completed = type.GetEvent("LoadXapCompleted");
                    // Each completion records the name of the first assembly in the event args'
                    // Assemblies list.
                    Action<object, EventArgs> done = (s, e) => loaded.Add(((List<Assembly>)e.GetType().GetProperty("Assemblies").GetValue(e))[0].GetName().Name);
                    completed.AddEventHandler(loadXap, Delegate.CreateDelegate(completed.EventHandlerType, done.Target, done.Method));
                });
                foreach (string xap in new[] { "ThemesGreen.xap", "Themes.xap" })
                {
                    // The same instance loads both packages. WaitIdle between calls lets each
                    // completion arrive before the next load starts, so the list order is fixed.
                    PluginHost.Invoke(() => loadXap.GetType().GetMethod("LoadXapAsync").Invoke(loadXap, new object[] { new List<string> { xap }, true, null }));
                    site.Host.WaitIdle();
                }
                Assert.Equal(new[] { "ThemesGreen", "Themes" }, loaded);
            }
            // COLOUR_SCHEME "2" selects the BlueTheme variant of the default Themes package.
            using (Site site = Site.Start(d => d.AppParams["COLOUR_SCHEME"] = "2"))
                Assert.Equal(Theme("Themes", "BlueTheme"), Themes());
        }

        [Fact]
        public void CultureSwitchChangesCaptionsAndIsKept()
        {
            using (Site site = Site.Start())
            {
                string dump = site.Run("select cbCulture fr-FR", "wait", "dump");
                Assert.Contains("lblUserID \"ID utilisateur\"", dump);
                Assert.Contains("btnLogin \"Connexion\"\n", dump);
                // The French captions after Restart show that the chosen culture is stored and
                // read back at startup.
                site.Restart();
                Assert.Contains("lblUserID \"ID utilisateur\"", site.Dump());
            }
        }

        [Fact]
        public void MarketTimingsLinkTogglesNormalAndAmo()
        {
            using (Site site = Site.Start())
            {
                string dump = site.Run("click lnkMktTimings", "dump");
                // Each click swaps the shown timings table and the link's caption. The first click
                // shows the AMO times (15:45) and offers the normal ones; the second click
                // restores 09:15.
                Assert.Contains("TextBlock \"15:45\"", dump);
                Assert.DoesNotContain("TextBlock \"09:15\"", dump);
                Assert.Contains("lnkMktTimings \"Click to view Normal Timings\"", dump);
                dump = site.Run("click lnkMktTimings", "dump");
                Assert.Contains("TextBlock \"09:15\"", dump);
                Assert.DoesNotContain("TextBlock \"15:45\"", dump);
                Assert.Contains("lnkMktTimings \"Click to view AMO Timings\"", dump);
            }
        }

        [Fact]
        public void FooterShowsAnonymousLinksAndOpensThem()
        {
            using (Site site = Site.Start())
            {
                // Only the dump text after the first "stkpnlFooterLinks" is searched; without the
                // footer, index 1 throws.
                string footer = site.Dump().Split("stkpnlFooterLinks")[1];
                Assert.Equal(new[] { "Contact Us", "Help & FAQ", "Open an Account", "Disclaimer" },
                    Regex.Matches(footer, "HyperlinkButton \"(.*)\"").Select(m => m.Groups[1].Value));
                site.Run("click \"Help & FAQ\"");
                // In the browser, the footer link is opened by a page script call that passes the
                // address, a window name and window features.
                Assert.Equal("page: InvokeFooterMenusWithParams(https://www.ixtavel.example/help, HelpFAQ, width=800,height=600,scrollbars=yes, null, null)",
                    site.Host.BrowserCalls.Last());
                // The RSS address is saved in the plug-in's isolated storage settings while the
                // screen starts.
                Assert.Equal("https://www.ixtavel.example/rss/markets.xml", PluginHost.Invoke(() => IsolatedStorageSettings.ApplicationSettings["RSSUrl"]));
                // Out of browser, the same link opens an in-app window, and no update window may
                // appear.
                site.Restart(oob: true);
                string dump = site.Run("click \"Contact Us\"", "dump");
                Assert.Contains("window \"Contact Us\"\n  IxtaVel.Common.LanteTorAllied", dump);
                Assert.DoesNotContain("Application Update", dump);
            }
        }

        [Fact]
        public void ClientLogoOpensTheBrokerSite()
        {
            using (Site site = Site.Start())
            {
                site.Run("click button");
                Assert.Equal("browser: open https://broker.example/ _blank", site.Host.BrowserCalls.Last());
            }
        }

        /// <summary>
        /// Reads a public static string field of ConfigManager from the IxtaVelCommon assembly in
        /// the application's load context; Single throws unless exactly one assembly has that name.
        /// </summary>
        static string Setting(string name) => PluginHost.Invoke(() => (string)AssemblyLoadContext.GetLoadContext(Application.Current.GetType().Assembly)
            .Assemblies.Single(a => a.GetName().Name == "IxtaVelCommon").GetType("IxtaVel.Common.ConfigManager").GetField(name).GetValue(null));

        [Fact]
        public void StorageFlagOnAsksForQuotaOnceAndLogsIn()
        {
            using (Site site = Site.Start(d => d.AppParams["ISOLATEDSTORAGEFLAG"] = "ON"))
            {
                string dump = site.Login("TRADER1", "Trade@123");
                Assert.Contains("window \"Can we use a bit more disk space?\"", dump);
                Assert.Contains("lblRequestedQuotaVal \"100 MB\"", dump);
                dump = site.Run("click btnProceed", "wait", "dump");
                // Only the start of the recorded quota request is checked.
                Assert.StartsWith("plugin: storage quota raised to 1048", site.Host.BrowserCalls.Last());
                Assert.Contains("IxtaVel.MainPage", dump);
                site.Restart();
                dump = site.Login("TRADER1", "Trade@123");
                Assert.Contains("IxtaVel.MainPage", dump);
                // The second login opens no window, so a quota granted once is remembered across
                // restarts.
                Assert.DoesNotContain("window", dump);
                Site.ClearStorage();
                site.Restart();
                site.Login("TRADER1", "Trade@123");
                // With storage cleared the prompt returns, and Don't Proceed still reaches the
                // main page.
                Assert.Contains("IxtaVel.MainPage", site.Run("click btnDontProceed", "wait", "dump"));

                // The user refuses the plug-in's question: no storage, as with Not Now.
                site.Restart();
                // The host now refuses the plug-in's quota question, so even Proceed ends with the
                // storage flag switched OFF.
                PluginHost.DeclinesQuota = true;
                site.Login("TRADER1", "Trade@123");
                Assert.Contains("IxtaVel.MainPage", site.Run("click btnProceed", "wait", "dump"));
                Assert.Equal("OFF", Setting("ISOLATEDSTORAGEFLAG"));
            }
        }

        /// <summary>Writes each log line of the server to a callback.</summary>
        class LogLines(Action<string> writeLine) : StringWriter
        {
            public override void WriteLine(string value) => writeLine(value);
        }

        [Fact]
        public void OutOfBrowserUpdateIsFoundAndOkClosesTheWindow()
        {
            // The site is copied to a folder of its own so the xap can be changed, and the finally
            // block deletes that copy.
            string web = Site.CopyWeb();
            string xap = Path.Combine(web, "ClientBin", "LoginScreen.xap");
            Site.ClearStorage();
            try
            {
                // Once the host has downloaded the xap, the site holds a newer one.
                using (var server = SiteServer.Start(0, web, new LogLines(l => { if (l.Contains("GET /ClientBin/LoginScreen.xap")) File.AppendAllText(xap, " "); })))
                using (HostSession host = HostSession.Start(new Uri(server.BaseUri, "ClientBin/LoginScreen.xap").AbsoluteUri, null, true))
                {
                    Assert.Contains("window \"Application Update\"", host.Run("dump"));
                    host.Run("click \"OK\"");
                    // Clicking OK on the update notice ends the host process.
                    Assert.True(host.HasExited);
                }
            }
            finally { Directory.Delete(web, true); }
        }

        [Fact]
        public void UnhandledExceptionIsReportedToThePage()
        {
            // Without message 11008 in the master, the unlock answer's check throws on the UI thread.
            using (Site site = Site.Start(d => d.Messages.Remove("11008")))
            {
                ForgotPwdTests.Fill(site, "LOCKED1", "locked1@ixtavel.example", "Bruno", "click UA");
                // The failure reaches the page as an eval call that throws a JavaScript Error
                // carrying the exception message, here the missing '11008' key.
                Assert.Contains(site.Host.BrowserCalls, c => c.StartsWith("page: eval throw new Error(\"Unhandled Error in Silverlight Application The given key '11008'"));
            }
        }

        /// <summary>
        /// Depth-first search that returns the first FrameworkElement with the given name, or null.
        /// It reads the visual tree, so callers run it inside Invoke.
        /// </summary>
        static FrameworkElement Named(DependencyObject d, string name) =>
            d is FrameworkElement f && f.Name == name ? f : PluginHost.GetChildren(d).Select(c => Named(c, name)).FirstOrDefault(e => e != null);

        [Fact]
        public void MainPageShowsBrandLogoAndMovingStars()
        {
            using (Site site = Site.Start())
            {
                string dump = site.Login("TRADER1", "Trade@123");
                Assert.Contains("TextBlock txtClientName \"IxtaVel Securities\"", dump); // ProductBrand's ClientLogo.xml
                Assert.Contains("TextBlock \"IxtaVel Securities Ltd.\"", dump); // ClientLogoInner's header text
                site.Run("click button");
                Assert.Equal("browser: open https://broker.example/ _blank", site.Host.BrowserCalls.Last());
                Func<double> left = () => PluginHost.Invoke(() => Canvas.GetLeft(((Panel)Named(Application.Current.RootVisual, "panelStarfield")).Children[0]));
                double x = left();
                // Polls the first star's Canvas.Left up to 40 times, 50 ms apart (about two
                // seconds), until it changes.
                for (int i = 0; i < 40 && left() == x; i++)
                    Thread.Sleep(50);
                Assert.NotEqual(x, left());

                // A second Space has stars of its own.
                FrameworkElement second = PluginHost.Invoke(() =>
                {
                    // A new Space is added to the root panel. After WaitIdle its own
                    // panelStarfield must contain stars, so each Space fills its own field.
                    var space = (FrameworkElement)Activator.CreateInstance(Application.Current.GetType().Assembly.GetType("IxtaVel.Space"));
                    ((Panel)Application.Current.RootVisual).Children.Add(space);
                    return space;
                });
                site.Host.WaitIdle();
                Assert.NotEqual(0, PluginHost.Invoke(() => ((Panel)Named(second, "panelStarfield")).Children.Count));
            }
            // Without the site's ClientLogo.xml the brand shows no description, and nothing fails.
            using (Site site = Site.Start(changeWeb: web => File.Delete(Path.Combine(web, "ClientBin", "Files", "ClientLogo.xml"))))
            {
                Assert.Contains("IxtaVel.MainPage", site.Login("TRADER1", "Trade@123"));
                Assert.DoesNotContain(site.Host.BrowserCalls, c => c.StartsWith("page: eval"));
            }
        }

        [Fact]
        public void ConfirmPasswordChecksTheEntryOnEnterAndEscapeCloses()
        {
            using (Site site = Site.Start(d => d.AppParams["VK_ACTIVE_STATUS"] = "N"))
            {
                site.Login("TRADER1", "Trade@123");
                // After the missing-confirmation message, the OK click closes that message.
                string dump = site.Run("type txtNewPassword New@1234", "click btnChangePassword", "click OKButton", "dump");
                Assert.Contains("- \"Please confirm the new password.\"", dump);
                dump = site.Run("type txtConfirmPwd Other@12", "key txtConfirmPwd Enter", "dump");
                Assert.Contains("- \"New Password and Confirm Password do not match.\"", dump);
                Assert.Contains("txtConfirmPwd password=0", dump);
                dump = site.Run("type txtConfirmPwd New@1234", "key txtConfirmPwd Enter", "dump");
                // The count is the length of "New@1234": 8 characters.
                Assert.Contains("txtConfirmResult \"New password confirmed (8 characters).\"", dump);
                Assert.DoesNotContain("window", dump);
                // Escape closes the confirm box and clears the previous result.
                dump = site.Run("click btnChangePassword", "key txtConfirmPwd Escape", "dump");
                Assert.Contains("txtConfirmResult \"\"", dump);
                Assert.DoesNotContain("window", dump);
                // The server parameter is changed and the site restarted so the screen reads it
                // again at startup.
                site.Server.Data.AppParams["VK_ACTIVE_STATUS"] = "Y";
                site.Restart();
                site.Login("TRADER1", "Trade@123");
                // On the virtual keyboard, Caps types nothing, "A" and "1" type two characters and
                // Back removes one, leaving password=1.
                dump = site.Run("type txtNewPassword A1", "click btnChangePassword", "click \"Caps\"", "click \"A\"", "click \"1\"", "click \"Back\"", "dump");
                Assert.Contains("txtConfirmPwd password=1", dump);
            }
        }
    }
}
