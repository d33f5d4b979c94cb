/*
 * Login-screen tests that drive a hosted site through Site. Site.Start takes an optional callback
 * that edits the server's data (app parameters, users, messages) before launch. Site.Run takes
 * scripted steps ("type", "click", "select", "key", "wait", "dump"), and "dump" returns a text
 * picture of the UI that the asserts search. Login, Dump and Restart wrap the same session. After
 * each UI step a test reads the server's user records through Server.Data.FindUser to confirm
 * LoggedIn, the stored password or preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IxtaVel.Server;
using Xunit;

namespace Tests
{
    public class LoginTests
    {
        [Fact]
        public void LoginWithGroupIdInRefreshModeShowsMainPage()
        {
            using (Site site = Site.Start(data => data.AppParams["XPLAZA_ACTIVE_STATUS"] = "ON"))
            {
                // The group box holds "G0" before the first login, which does not match TRADER2's
                // group, so the User ID is refused.
                site.Run("type txtGroupID G0", "click rdRefresh");
                Assert.Contains("- \"Invalid User ID.\"", site.Login("TRADER2", "Trade@456")); // TRADER2 is in G02
                // The validation popup is closed first. The password is typed again because a
                // failed login empties the password box (the next test sees password=0). After "2"
                // is typed into the group box, the dump must show group G02 and Refresh mode.
                string dump = site.Run("click btnCloseValidation", "type txtGroupID 2", "type txtPassword Trade@456", "click btnLogin", "wait", "dump");
                Assert.Contains("txtUser \"User: TRADER2 (group G02)\"", dump);
                Assert.Contains("txtMode \"Mode: Refresh\"", dump);
                Assert.True(site.Server.Data.FindUser("TRADER2", "").LoggedIn);
            }
        }

        [Fact]
        public void EmptyFieldsAndWrongPasswordShowMessagesAndClearPassword()
        {
            using (Site site = Site.Start())
            {
                // On an untouched form, one click collects both missing-field messages in a single
                // validation window.
                string dump = site.Run("click btnLogin", "dump");
                Assert.Contains("window \"Login\"", dump);
                Assert.Contains("- \"Please enter the User ID.\"", dump);
                Assert.Contains("- \"Please enter the Password.\"", dump);
                // With the default parameters no Group ID is demanded; the first test turns
                // XPLAZA_ACTIVE_STATUS on before it uses the group box.
                Assert.DoesNotContain("Group ID.", dump);

                site.Run("click btnCloseValidation");
                dump = site.Login("TRADER1", "wrong");
                // After one wrong password the message counts 2 attempts left, and the server
                // still shows TRADER1 as logged out.
                Assert.Contains("- \"Invalid password. 2 attempt(s) left before the account is locked.\"", dump);
                Assert.DoesNotContain("Please enter", dump);
                Assert.Contains("txtPassword password=0", dump);
                Assert.False(site.Server.Data.FindUser("TRADER1", "").LoggedIn);
            }
        }

        [Fact]
        public void SessionActiveElsewhereIsForcedOnlyWithForceLogout()
        {
            // Each Site is disposed before the next starts, so the two runs differ only in
            // FORCE_LOGOUT. When it is ON, BUSY1's other session gives way and the main page
            // opens; when it is OFF, the login is refused.
            using (Site site = Site.Start(data => data.AppParams["FORCE_LOGOUT"] = "ON"))
                Assert.Contains("txtUser \"User: BUSY1", site.Login("BUSY1", "Busy@1234"));
            using (Site site = Site.Start(data => data.AppParams["FORCE_LOGOUT"] = "OFF"))
            {
                string dump = site.Login("BUSY1", "Busy@1234");
                Assert.Contains("- \"You are already logged in from another session.\"", dump);
                Assert.DoesNotContain("IxtaVel.MainPage", dump);
            }
        }

        [Fact]
        public void SingleSignOnFromQueryStringLogsInOrShowsBadToken()
        {
            // Only the tkn parameter varies; it is the token's UTF-8 bytes in Base64, while uId is
            // a fixed Base64 value.
            string Query(string token) => "uId=U1NPMQ==&tkn=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(token));
            using (Site site = Site.Start(query: Query("SSO-7F3A9C")))
            {
                Assert.Contains("txtUser \"User: SSO1", site.Dump());
                // Restart reloads the same site with the new query string, so a bad token must
                // leave the main page closed.
                site.Restart(Query("SSO-BAD"));
                string dump = site.Dump();
                Assert.Contains("- \"The single sign-on token is not valid.\"", dump);
                Assert.DoesNotContain("IxtaVel.MainPage", dump);
            }
        }
    }

    public class ExpiredPasswordTests
    {
        [Fact]
        public void ExpiredPasswordOpensChangePanelAndNewPasswordLogsIn()
        {
            using (Site site = Site.Start())
            {
                string dump = site.Login("EXPIRED1", "Old@1234");
                Assert.Contains("window \"Password Expired\"", dump);
                Assert.Contains("txtConfirmPwd", dump);

                // Clicking OK on the expiry notice opens the change panel. A new password that
                // qualifies as strong makes the meter show "Strong" as soon as it is typed.
                dump = site.Run("click \"OK\"", "type txtNewPassword New@12345", "dump");
                Assert.Contains("passwordMeter", dump);
                Assert.Contains("TextBlock \"Strong\"", dump);

                // A confirmation that does not match is refused by the form; the boxes are typed again.
                Assert.Contains("- \"New Password and Confirm Password do not match.\"", site.Run("type txtConfirmPwd Other@123", "click btnLogin", "dump"));
                site.Run("click btnCloseValidation", "type txtPassword Old@1234", "type txtNewPassword New@12345");

                // CONST_SECONDLEVEL_AUTH_STATUS is ON: the user's 2FA code comes first, in one window.
                Assert.Single(Regex.Matches(site.Run("type txtConfirmPwd New@12345", "click btnLogin", "wait", "dump"), "window \"Second Level Authentication\""));
                dump = site.Run("type txtOTP 135790", "click btnOK", "wait", "dump");
                Assert.Contains("txtUser \"User: EXPIRED1", dump);
                // The server keeps the new password only once the second factor succeeds.
                Assert.Equal("New@12345", site.Server.Data.FindUser("EXPIRED1", "").Password);
            }
        }
    }

    public class SecondFactorTests
    {
        [Fact]
        public void SecondFactorWrongCodeShowsMessageCloseLogsOutRightCodeGoesOn()
        {
            // OTP1 starts with a Theme preference, which is checked again after the final login.
            using (Site site = Site.Start(data => data.Users.First(u => u.UserId == "OTP1").Preferences["Theme"] = "ThemesGreen.xap"))
            {
                SiteUser user = site.Server.Data.FindUser("OTP1", "");
                Assert.Contains("window \"Second Level Authentication\"", site.Login("OTP1", "Otp@12345"));
                // A wrong code keeps the window open, with a count of 2 attempts left.
                Assert.Contains("txtValidation \"Invalid 2FA code. 2 attempt(s) left.\"", site.Run("type txtOTP 000000", "click btnOK", "dump"));

                // Cancelling the second factor logs the user out on the server.
                site.Run("click btnCancel");
                Assert.False(user.LoggedIn);

                // Login is clicked again without retyping, so the fields still hold OTP1's
                // entries.
                site.Run("click btnLogin", "wait");
                user.Preferences.Clear(); // the login returned them; the handover saves them back
                string dump = site.Run("type txtOTP 246810", "click btnOK", "wait", "dump");
                Assert.Contains("txtUser \"User: OTP1", dump);
                Assert.Contains("txtMode \"Mode: Streaming\"", dump);
                Assert.True(user.LoggedIn);
                // The preference cleared above is back, so the handover wrote it to the server.
                Assert.Equal("ThemesGreen.xap", user.Preferences.GetValueOrDefault("Theme"));
            }
        }
    }
}
