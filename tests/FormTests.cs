/*
 * Checks the login form's own controls through Site commands: what Remember Me and Remember Proxy
 * keep in isolated storage across a restart, what Clear empties, how the proxy and keypad check
 * boxes show their panels, and how the on-screen keypad types. Panels and Keypad read plain dump
 * text, so they depend on the names the dump prints for those grids.
 */
using Xunit;

namespace Tests
{
    public class RememberTests
    {
        [Fact]
        public void RememberMeAndProxyAreRestoredAtNextStartAndForgottenWhenUnticked()
        {
            using (Site site = Site.Start(data => data.AppParams["XPLAZA_ACTIVE_STATUS"] = "ON"))
            {
                site.Run("type txtGroupID G01", "click chkRememberMe", "click chkProxy", "type txtProxyIP 10.0.0.1",
                    "type txtProxyuserId pxuser", "type txtProxyPassword secret", "click chkRememberProxy");
                site.Login("TRADER1", "Trade@123");
                // Restart keeps isolated storage, so what was ticked before the login is read back
                // at the next start.
                site.Restart();
                string dump = site.Run("click chkProxy", "dump");
                // Group, user, Remember Me and the proxy address and user come back; the proxy
                // password does not, and the untouched port stays empty.
                foreach (string shown in new[] { "txtGroupID \"G01\"", "txtUserID \"TRADER1\"", "chkRememberMe \"Remember Me\" checked",
                    "txtProxyIP \"10.0.0.1\"", "txtProxyPort \"\"", "txtProxyuserId \"pxuser\"", "txtProxyPassword password=0", "chkRememberProxy \"Remember Proxy\" checked" })
                    Assert.Contains(shown, dump);

                // The password box comes back empty, so it is typed before logging in with both
                // boxes unticked.
                site.Run("click chkRememberMe", "click chkRememberProxy", "type txtPassword Trade@123", "click btnLogin", "wait");
                site.Restart();
                dump = site.Run("click chkProxy", "dump");
                Assert.Contains("txtUserID \"\"", dump);
                Assert.Contains("txtProxyIP \"\"", dump);
                Assert.DoesNotContain("Remember Me\" checked", dump);
            }
        }
    }

    public class FormTests
    {
        /// <summary>
        /// Gives proxy, +keypad, proxy+keypad or an empty string, one part for each grid the dump
        /// shows.
        /// </summary>
        static string Panels(string dump) => (dump.Contains("Grid griddata") ? "proxy" : "") + (dump.Contains("Grid KeyPad") ? "+keypad" : "");

        /// <summary>
        /// Needs Grid Parts after Grid KeyPad in the dump; otherwise the length is negative, or a
        /// missing marker gives -1, and Substring throws.
        /// </summary>
        static string Keypad(string dump) => dump.Substring(dump.IndexOf("Grid KeyPad"), dump.IndexOf("Grid Parts") - dump.IndexOf("Grid KeyPad"));

        [Fact]
        public void ClearEmptiesFormAndProxySettings()
        {
            using (Site site = Site.Start())
            {
                string dump = site.Run("type txtUserID TRADER1", "type txtPassword abc", "click chkRememberMe", "click rdRefresh", "click chkProxy",
                    "type txtProxyIP 10.0.0.1", "type txtProxyPassword pw", "click btnClear", "dump");
                // Clear also sets the refresh choice back from Refresh to Streaming, and the lines
                // below show it empties the hidden proxy boxes too.
                foreach (string shown in new[] { "txtUserID \"\"", "txtPassword password=0", "chkRememberMe \"Remember Me\"\n", "rdStreaming \"Streaming\" checked" })
                    Assert.Contains(shown, dump);
                Assert.Equal("", Panels(dump));
                dump = site.Run("click chkProxy", "dump");
                Assert.Contains("txtProxyIP \"\"", dump);
                Assert.Contains("txtProxyPassword password=0", dump);
            }
        }

        [Fact]
        public void ProxyAndKeypadCheckBoxesShowTheirPanelsTogether()
        {
            using (Site site = Site.Start())
            {
                Assert.Equal("proxy+keypad", Panels(site.Run("click chkProxy", "click chkVKBoard", "dump")));
                // Each click toggles one box: unticking the keypad leaves proxy, then ticking it
                // and unticking proxy leaves +keypad.
                Assert.Equal("proxy", Panels(site.Run("click chkVKBoard", "dump")));
                Assert.Equal("+keypad", Panels(site.Run("click chkVKBoard", "click chkProxy", "dump")));
                Assert.Equal("", Panels(site.Run("click chkVKBoard", "dump")));
            }
        }

        [Fact]
        public void VirtualKeypadTypesIntoFocusedPasswordBoxAndSwallowsPhysicalKeys()
        {
            using (Site site = Site.Start())
            {
                string dump = site.Run("click chkVKBoard", "type txtPassword xyz", "click btnChangePwd", "click txtNewPassword", "click \"@\"", "dump");
                // Physical typing into txtPassword while the keypad is on leaves it empty, and the
                // keypad's @ goes to the box clicked last.
                Assert.Contains("txtPassword password=0", dump);
                Assert.Contains("txtNewPassword password=1", dump);

                string keys = Keypad(dump);
                Assert.NotEqual(keys, Keypad(site.Run("click btnChangePwd", "click \"Shift\"", "dump")));

                // Caps gives the capital T and Back removes the x, so the keypad enters Trade@123
                // and the login succeeds.
                site.Run("type txtUserID TRADER1", "click txtPassword", "click \"Caps\"", "click \"T\"", "click \"Caps\"", "click \"r\"", "click \"a\"",
                    "click \"x\"", "click \"Back\"", "click \"d\"", "click \"e\"", "click \"@\"", "click \"1\"", "click \"2\"", "click \"3\"", "click btnLogin", "wait");
                Assert.Contains("txtUser \"User: TRADER1", site.Dump());
            }
        }
    }
}
