/*
 * Drives ClientLogin's form one Site per test and reads the validation window's message list from
 * each dump. Steps within a test build on each other: typing adds to what a box already holds, a
 * failed submit empties the password boxes, and btnCloseValidation closes the window before the
 * next attempt. AssertErrors wants exactly the named messages, so a rule that fires wrongly fails
 * a test as surely as one that stays silent.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>ClientLogin's field rules and strength score, through the form and its validation window.</summary>
    public class FieldRuleTests
    {
        static void AssertErrors(string dump, params string[] messages)
        {
            foreach (string message in messages)
                Assert.Contains("- \"" + message + "\"", dump);
            // Order is not checked; counting the error lines catches any message beyond those
            // given.
            Assert.Equal(messages.Length, dump.Split('\n').Count(line => line.TrimStart().StartsWith("- \"")));
        }

        [Fact]
        public void GroupAndUserIdRulesEachGiveTheirMessage()
        {
            // The service's refusal of an unknown user gets its own text, so only the form's own check gives "Invalid User ID.".
            using (Site site = Site.Start(data => { data.AppParams["XPLAZA_ACTIVE_STATUS"] = "ON"; data.Messages["10002"] = "No such user."; }))
            {
                // The Group ID message comes from setup's XPLAZA_ACTIVE_STATUS ON; the
                // change-password test below leaves it off and expects no Group ID message.
                AssertErrors(site.Run("click btnLogin", "dump"), "Please enter the Group ID.", "Please enter the User ID.", "Please enter the Password.");
                AssertErrors(site.Run("click btnCloseValidation", "type txtGroupID G01", "type txtUserID TR_1", "type txtPassword x", "click btnLogin", "dump"),
                    "Invalid User ID.");
                // The user ID box still holds TR_1, so this typing makes TR_12345678, eleven
                // characters, and only the length message is expected.
                AssertErrors(site.Run("click btnCloseValidation", "type txtUserID 2345678", "type txtPassword x", "click btnLogin", "dump"),
                    "User ID cannot be longer than 10 characters.");
            }
        }

        [Fact]
        public void ChangePasswordRulesGiveMessagesAndClearEveryPasswordBox()
        {
            using (Site site = Site.Start())
            {
                AssertErrors(site.Run("type txtUserID TRADER1", "click btnChangePwd", "type txtPassword Trade@123", "click btnLogin", "dump"),
                    "Please enter the New Password.", "Please confirm the new password.");
                // The old password is typed again because the failed submit above emptied it.
                string dump = site.Run("click btnCloseValidation", "type txtPassword Trade@123", "type txtNewPassword Trade@123", "type txtConfirmPwd Other@1",
                    "click btnLogin", "dump");
                AssertErrors(dump, "New Password must differ from the old password.", "New Password and Confirm Password do not match.");
                foreach (string box in new[] { "txtPassword", "txtNewPassword", "txtConfirmPwd" })
                    Assert.Contains(box + " password=0", dump);
            }
        }

        [Fact]
        public void StrengthMeterScoresKindsOfCharactersCappedByLength()
        {
            using (Site site = Site.Start())
            {
                site.Run("click btnChangePwd");
                // typed so far: a, aB1!, aB1!x, aB1!xy, aB1!xyzw, aB1!xyzw90
                foreach (var (typed, label) in new[] { ("a", "Very Weak"), ("B1!", "Weak"), ("x", "Weak"), ("y", "Good"), ("zw", "Strong"), ("90", "Very Strong") })
                    Assert.Contains("TextBlock \"" + label + "\"", site.Run("type txtNewPassword " + typed, "dump"));
            }
        }
    }
}
