/*
 * Starts server and host directly to record the screens the host announces, then uses Site with
 * one change each to see how startup reacts to a broken product name image and to a parameter of
 * the wrong form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Host;
using IxtaVel.Server;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsBusyScreenThenLoginWithSiteIntroductionOrErrorScreenWhenParametersFail()
        {
            // Site.Start is not used here, so storage is cleared by hand.
            Site.ClearStorage();
            var notices = new List<string>();
            // The notices callback records each screen in the order shown: the busy screen, then
            // Login.
            using (SiteServer.Running server = SiteServer.Start(0, SiteServer.DefaultWebRoot(), TextWriter.Null, null))
            using (HostSession host = HostSession.Start(new Uri(server.BaseUri, "ClientBin/LoginScreen.xap").AbsoluteUri, null, false, null, notices.Add))
            {
                Assert.Equal(new[] { "screen: IxtaVel.BusyScreen", "screen: IxtaVel.Login" }, notices);
                string dump = host.Run("dump");
                foreach (string shown in new[] { "TextBlock \"Welcome to IxtaVel\"", "tbkMemData \"90123\"", "tbkSEBIData \"INZ000654321\"",
                    "labelMarketTimings \"Market Timings\"", "TextBlock \"IxtaVel Securities Ltd.\"", "HeaderLeftText \"IxtaVel\"",
                    "cbTheme selected=\"Themes.xap\"", "TextBlock \"Green\"", "cbCulture selected=\"en-US\"", "TextBlock \"Français\"" })
                    Assert.Contains(shown, dump);
            }

            // A product name image that is not base64 changes nothing: the theme is loaded once.
            using (Site site = Site.Start(changeWeb: web => File.WriteAllText(Path.Combine(web, "ClientBin", "Files", "ProductNameImage.txt"), "not an image")))
            {
                Assert.Contains("TextBlock \"Welcome to IxtaVel\"", site.Dump());
                // The log holds one request under ClientBin/ThemesXAP/, so the bad image did not
                // cause a second theme load.
                Assert.Single(Regex.Matches(site.Log.ToString(), "GET /ClientBin/ThemesXAP/"));
            }

            // A parameter that does not fit its field makes LoadAppParams fail.
            using (Site site = Site.Start(data => data.AppParams["PASSWORD_LENGTH"] = "twelve"))
            {
                string dump = site.Dump();
                // The error screen replaces Login, so no user ID box is shown.
                Assert.Contains("IxtaVel.ApplicationError", dump);
                Assert.DoesNotContain("txtUserID", dump);
            }
        }
    }
}
