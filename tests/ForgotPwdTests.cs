/*
 * Opens the Forgot Password window from Login's hyperlink, fills user ID, e-mail and secret
 * answer, picks an action with the option controls, submits and waits. Each test then checks the
 * window's dump and the server's data: the mails sent and the user's stored password, lock and 2FA
 * code. Parameters set before start decide which options show and whether the hyperlink opens an
 * allied page instead. Several tests submit twice in one window, so the second request meets the
 * state the first left.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Job 11: the Forgot Password window opened from Login's hyperlink.</summary>
    public class ForgotPwdTests
    {
        /// <summary>
        /// Extra commands such as an option click go after the three fields and before the submit;
        /// the result is the dump taken once the wait returns.
        /// </summary>
        internal static string Fill(Site site, string user, string email, string answer, params string[] more) =>
            site.Run(new[] { "click \"Forgot Password\"", "type txtUserId " + user, "type txtEmail " + email, "type txtSecretAns " + answer }
                .Concat(more).Concat(new[] { "click btnSubmit", "wait", "dump" }).ToArray());

        [Fact]
        public void ResetIsMailedAndItsConfirmationClosesTheWindow()
        {
            using (Site site = Site.Start())
            {
                string dump = Fill(site, "TRADER1", "trader1@ixtavel.example", "Rex", "click chkPwdOptn");
                Assert.Contains("Your request has been processed.", dump);
                var mail = Assert.Single(site.Server.Data.Mails);
                // The stored password after the reset is what the mail must carry and what the
                // later login uses.
                string password = site.Server.Data.FindUser("TRADER1", "").Password;
                Assert.Equal("trader1@ixtavel.example", mail.To);
                Assert.Contains("Your new password is " + password, mail.Body);
                Assert.NotEqual("Trade@123", password);
                Assert.DoesNotContain("ForgotPwd", site.Run("click \"OK\"", "dump"));
                Assert.Contains("IxtaVel.MainPage", site.Login("TRADER1", password));
            }
        }

        [Fact]
        public void EachWrongFieldHasItsMessageAndWrongDetailsAreRefused()
        {
            using (Site site = Site.Start(d => d.AppParams["XPLAZA_ACTIVE_STATUS"] = "ON"))
            {
                // The expected messages hold only if btnCancel leaves the boxes empty, since type
                // adds to a box's text and each attempt types every field afresh.
                string Submit(string user, string email, string answer) => site.Run("click btnCancel", "type txtGroupID G01",
                    "type txtUserId " + user, "type txtEmail " + email, "type txtSecretAns " + answer, "click chkPTNOptn", "click btnSubmit", "wait", "dump");
                // An empty submit lists five messages; they are looked up by code through Data.Msg
                // so the test follows the server's message table.
                string dump = site.Run("click \"Forgot Password\"", "click btnSubmit", "dump");
                foreach (string code in new[] { "NNSL18", "NNSL3", "NNSL174", "NNSL170", "NNSL171" })
                    Assert.Contains("- \"" + site.Server.Data.Msg(code) + "\"", dump);
                // Comparing arrays also fixes the order: the user ID message before the e-mail
                // one.
                Assert.Equal(new[] { "User ID cannot be longer than 10 characters.", "Invalid e-mail ID." }, Errors(Submit("ABCDEFGHIJK", "a@b", "x")));
                Assert.Equal(new[] { "Invalid User ID." }, Errors(Submit("ab#1", "trader1@ixtavel.example", "x")));
                // Right fields, wrong answer: the server refuses and nothing is reset.
                dump = Submit("TRADER1", "trader1@ixtavel.example", "Max");
                Assert.Empty(Errors(dump));
                Assert.Contains("lblResponseMsg \"The details entered do not match our records.\"", dump);
                Assert.Empty(site.Server.Data.Mails);
            }
        }

        /// <summary>
        /// Example: an indented line - "Invalid User ID." is trimmed, Substring(3) drops the dash,
        /// space and opening quote, and TrimEnd drops the closing quote, leaving Invalid User ID.
        /// </summary>
        static string[] Errors(string dump) =>
            dump.Split('\n').Where(l => l.TrimStart().StartsWith("- \"")).Select(l => l.Trim().Substring(3).TrimEnd('"')).ToArray();

        [Fact]
        public void UnlockFreesALockedUserOnly()
        {
            using (Site site = Site.Start())
            {
                string dump = Fill(site, "LOCKED1", "locked1@ixtavel.example", "Bruno", "click UA");
                Assert.Contains("lblResponseMsg \"Your account has been unlocked.\"", dump);
                Assert.False(site.Server.Data.FindUser("LOCKED1", "").Locked);
                // The user is no longer locked, so a second submit in the same window gets the
                // other answer, and the unchanged password still logs in.
                Assert.Contains("lblResponseMsg \"Your account is not locked.\"", site.Run("click btnSubmit", "wait", "dump"));
                Assert.Contains("IxtaVel.MainPage", site.Login("LOCKED1", "Lock@1234"));
            }
        }

        [Fact]
        public void SecondFactorResetNeedsCipherType3()
        {
            using (Site site = Site.Start())
            {
                string dump = Fill(site, "TRADER2", "trader2@ixtavel.example", "Pune", "select cmbSecretQuestions #2", "click R2FA");
                string code = site.Server.Data.FindUser("TRADER2", "").CipherCode;
                Assert.NotEqual("222333", code);
                Assert.Equal("Your new 2FA code is " + code, Assert.Single(site.Server.Data.Mails).Body);
                Assert.Contains("lblResponseMsg \"A new 2FA code has been sent to your registered e-mail address.\"", dump);
                // A second submit in the same window resets the code once more.
                site.Run("click btnSubmit", "wait");
                Assert.Equal(2, site.Server.Data.Mails.Count);
            }
            // With CIPHER_TYPE 2 the 2FA reset option is absent, and with UNLOCK_ACCOUNT OFF so is
            // Unlock Account, leaving Reset Password chosen.
            using (Site site = Site.Start(d => { d.AppParams["CIPHER_TYPE"] = "2"; d.AppParams["UNLOCK_ACCOUNT"] = "OFF"; }))
            {
                string dump = site.Run("click \"Forgot Password\"", "dump");
                Assert.Contains("RadioButton RP \"Reset Password\" checked", dump);
                Assert.DoesNotContain("R2FA", dump);
                Assert.DoesNotContain("Unlock Account", dump);
            }
        }

        [Fact]
        public void ForgotPasswordUrlOpensTheAlliedPage()
        {
            using (Site site = Site.Start(d => d.AppParams["FORGOT_PWD_URL"] = "Forgot.aspx"))
            {
                site.Run("click \"Forgot Password\"");
                // In the browser the hyperlink asks the host page to open the URL with
                // Product=IXTAVEL and shows no window of its own.
                Assert.Equal("page: InvokeAlliedMenus(" + site.Server.BaseUri + "Forgot.aspx?Product=IXTAVEL)", site.Host.BrowserCalls.Last());
                // Restart keeps the server and its parameters; out of browser the same URL opens
                // in a window with Product=IXTAVELEXE.
                site.Restart(oob: true);
                string dump = site.Run("click \"Forgot Password\"", "dump");
                Assert.Contains("window \"" + site.Server.BaseUri + "Forgot.aspx?Product=IXTAVELEXE\"\n  IxtaVel.Common.LanteTorAllied", dump);
                Assert.DoesNotContain("ForgotPwd", dump);
            }
        }
    }
}
