// Stand-in of the product's WCF service LanteTorWCF: runs each operation of ServiceOperations on the site's data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IxtaVel.Common;
using SLDataContracts;
using Op = IxtaVel.Common.LanteTorWCF.ServiceOperations;

namespace IxtaVel.Server
{
    /// <summary>The service's operations on the site's data.</summary>
    public class LanteTorService(SiteData data, TextWriter log)
    {
        public SLResponse GetLinksDetail()
        {
            lock (data)
                return Ok(Set(data.Links));
        }

        public SLResponse ProcessRequest(SLRequest request)
        {
            if (request.ModuleId != Op.Module) return Answer("", "Unknown module " + request.ModuleId, false);
            Fields f = new Fields(request.RequestSLDataSet);
            lock (data)
            {
                SiteUser u = data.FindUser(f["UserId"], f["GroupId"]);
                switch (request.OperationCode)
                {
                    case Op.GetAppParams:
                        return Ok(Set(data.AppParams.Select(p => Row("Key", p.Key, "Value", p.Value)),
                            data.Messages.Select(m => Row("Code", m.Key, "Text", m.Value))));
                    case Op.Login: return Login(f, u);
                    case Op.Logout: return u == null ? Fail("10002") : Logout(u);
                    case Op.SavePreferences: return u == null ? Fail("10002") : SavePreferences(u, request.RequestSLDataSet);
                    case Op.GetAuthSettings:
                        return u == null ? Fail("10002") : Ok(Set(new[] { Row("AuthVendorId", u.AuthVendorId, "SSOEnabled", u.SSOEnabled ? "1" : "0") }));
                    case Op.AuthenticateUser: return u == null ? Fail("10002", HideRegenerate(false)) : AuthenticateUser(u, f["OTP"]);
                    case Op.GetCipherType: return Answer("", data.Param("CIPHER_TYPE"), true);
                    case Op.GetSecretQuestions:
                        return Ok(Set(data.SecretQuestions.Select(q => Row("sSecretQuestion", q.Value, "nSecretQuestCode", q.Key))));
                    case Op.ValidateUser: return DetailsMatch(u, f) ? Ok() : Fail("11001");
                    case Op.ResetPassword: return DetailsMatch(u, f) ? ResetPassword(u, f["SendMode"]) : Fail("11001");
                    case Op.UnlockAccount: return DetailsMatch(u, f) ? UnlockAccount(u) : Fail("11001");
                    case Op.ResetCipher: return DetailsMatch(u, f) || (u != null && u.LoggedIn) ? ResetCipher(u) : Fail("11001");
                    default: return Answer("", "Unknown operation " + request.OperationCode, false);
                }
            }
        }

        SLResponse Login(Fields f, SiteUser u)
        {
            if (f.Flag("IsSSO"))
            {
                // The page passed uId and tkn; the token must be the user's current SSO token.
                string token = f["SSOToken"];
                u = token == "" ? null : data.Users.FirstOrDefault(x => x.SSOToken == token
                    && (f["UserId"] == "" || string.Equals(x.UserId, f["UserId"], StringComparison.OrdinalIgnoreCase)));
                if (u == null) return Refuse("10005");
            }
            else
            {
                if (u == null) return Refuse("10002");
                if (u.Locked) return Refuse("10003");
                if (u.Password != f["Password"])
                {
                    int left = data.IntParam("LOGIN_MAX_ATTEMPTS", 3) - ++u.FailedLogins;
                    if (left > 0) return Refuse("10001", left);
                    u.Locked = true;
                    return Refuse("10003");
                }
                u.FailedLogins = 0;
            }
            if (u.Locked) return Refuse("10003");

            string code = "10000", newPassword = f["NewPassword"];
            if (newPassword != "")
            {
                int max = data.IntParam("PASSWORD_LENGTH", 12), min = data.IntParam("PASSWORD_MIN_LENGTH", 6);
                if (newPassword == u.Password || newPassword.Length < min || newPassword.Length > max)
                    return Refuse("10009", min, max);
                u.Password = newPassword;
                u.PasswordExpired = false;
                log.WriteLine("server: password of {0} changed", u.UserId);
                code = "10006";
            }
            else if (u.PasswordExpired)
                return Refuse("10007");
            else if (u.LoggedIn && !f.Flag("ForceLogin"))
                return Answer("10008", data.Msg("NNSL251"), true, UserSet(u));

            u.LoggedIn = true;
            u.OCToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            log.WriteLine("server: {0} logged in (code {1}, product {2})", u.UserId, code, f["ProductCode"]);
            return Answer(code, "", true, UserSet(u));
        }

        SLDataSet UserSet(SiteUser u)
        {
            return Set(new[] { Row("UserId", u.UserId, "GroupId", u.GroupId, "UserCode", u.UserCode, "GroupCode", u.GroupCode,
                    "ManagerIP", u.ManagerIP, "OCToken", u.OCToken, "SSOEnabled", u.SSOEnabled ? "1" : "0", "AuthVendorId", u.AuthVendorId) },
                u.Preferences.Select(p => Row("Key", p.Key, "Value", p.Value)));
        }

        SLResponse Logout(SiteUser u)
        {
            u.LoggedIn = false;
            log.WriteLine("server: {0} logged out", u.UserId);
            return Ok();
        }

        SLResponse SavePreferences(SiteUser u, SLDataSet set)
        {
            SLDataTable prefs;
            u.Preferences.Clear();
            if (set.Tables.TryGetValue("1", out prefs))
                foreach (SLDataRow r in prefs.Rows.Values)
                    if (r["Key"] != null) u.Preferences[r["Key"].ToString()] = Convert.ToString(r["Value"]);
            log.WriteLine("server: preferences of {0} saved ({1})", u.UserId, u.Preferences.Count);
            return Ok();
        }

        SLResponse AuthenticateUser(SiteUser u, string otp)
        {
            int max = data.IntParam("AUTH_MAX_ATTEMPTS", 3);
            if (u.FailedCipherTries < max)
            {
                if (!string.IsNullOrEmpty(u.CipherCode) && otp == u.CipherCode)
                {
                    u.FailedCipherTries = 0;
                    return Ok(HideRegenerate(false));
                }
                if (++u.FailedCipherTries < max)
                    return Answer("", data.Msg("11006", max - u.FailedCipherTries), false, HideRegenerate(false));
            }
            return Fail("11007", HideRegenerate(true));
        }

        SLResponse Ok(SLDataSet set = null) => Answer("", "", true, set);

        /// <summary>A login refusal: code and message of the same number.</summary>
        SLResponse Refuse(string code, params object[] args) => Answer(code, data.Msg(code, args), false);

        SLResponse Fail(string msgCode, SLDataSet set = null) => Answer("", data.Msg(msgCode), false, set);

        SLDataSet HideRegenerate(bool hide) => Set(new[] { Row("HideRegenerate", hide ? "1" : "0") });

        /// <summary>The forgot-password check: user, e-mail and (when the site asks) secret question and answer.</summary>
        bool DetailsMatch(SiteUser u, Fields f)
        {
            return u != null && string.Equals(u.Email, f["EmailId"].Trim(), StringComparison.OrdinalIgnoreCase)
                && (data.Param("SECRET_QUEANS_STATUS") != "ON" || u.SecretQuestionCode == f["SecretQuestionCode"]
                    && string.Equals(u.SecretAnswer.Trim(), f["SecretAnswer"].Trim(), StringComparison.OrdinalIgnoreCase));
        }

        SLResponse ResetPassword(SiteUser u, string mode)
        {
            if (mode == "9") return Fail(u.Locked ? "11008" : "11002");
            if (mode == "99") return Ok();
            if (mode != "0" && mode != "1" && mode != "2") return Fail("11009");
            if (u.Locked) return Fail("11008");
            List<string> lines = new List<string>();
            if (mode != "1")
            {
                u.Password = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 8);
                u.PasswordExpired = false;
                u.FailedLogins = 0;
                lines.Add(data.Msg("MAIL_NEW_PASSWORD", u.Password));
            }
            if (mode != "0")
            {
                u.Ptn = RandomNumberGenerator.GetString("0123456789", 6);
                lines.Add(data.Msg("MAIL_NEW_PTN", u.Ptn));
            }
            Mail(u, "MAIL_RESET_SUBJECT", string.Join(Environment.NewLine, lines));
            return Ok();
        }

        SLResponse UnlockAccount(SiteUser u)
        {
            if (!u.Locked) return Fail("11002");
            u.Locked = false;
            u.FailedLogins = 0;
            log.WriteLine("server: {0} unlocked", u.UserId);
            return Answer("", data.Msg("11003"), true);
        }

        SLResponse ResetCipher(SiteUser u)
        {
            u.CipherCode = RandomNumberGenerator.GetString("0123456789", 6);
            u.FailedCipherTries = 0;
            Mail(u, "MAIL_CIPHER_SUBJECT", data.Msg("MAIL_NEW_CIPHER", u.CipherCode));
            return Answer("", data.Msg("11005"), true);
        }

        void Mail(SiteUser u, string subjectCode, string body)
        {
            SentMail mail = new SentMail { To = u.Email, UserId = u.UserId, Subject = data.Msg(subjectCode), Body = body };
            data.Mails.Add(mail);
            log.WriteLine("server: mail to {0} ({1}): {2}{3}{4}", mail.To, mail.UserId, mail.Subject, Environment.NewLine, mail.Body);
        }

        static SLResponse Answer(string code, string msg, bool status, SLDataSet set = null)
            => new SLResponse { ResponseCode = code, ResponseMsg = msg, ResponseStatus = status, ResponseSLDataSet = set ?? new SLDataSet() };

        /// <summary>A data set of tables "0", "1"... from rows of fields.</summary>
        static SLDataSet Set(params IEnumerable<Dictionary<string, string>>[] tables)
        {
            SLDataSet s = new SLDataSet();
            for (int i = 0; i < tables.Length; i++)
            {
                SLDataTable t = s.Tables[i.ToString()] = new SLDataTable();
                foreach (Dictionary<string, string> r in tables[i])
                    t.Rows[t.Rows.Count] = new SLDataRow { Fields = r };
            }
            return s;
        }

        static Dictionary<string, string> Row(params string[] nameValues)
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            for (int i = 0; i + 1 < nameValues.Length; i += 2) r[nameValues[i]] = nameValues[i + 1] ?? "";
            return r;
        }

        /// <summary>The request's fields: Tables["0"].Rows[0]; a missing one reads as "".</summary>
        class Fields
        {
            readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            public Fields(SLDataSet set)
            {
                SLDataTable t;
                SLDataRow r;
                if (set != null && set.Tables.TryGetValue("0", out t) && t.Rows.TryGetValue(0, out r))
                    _values = r.Fields;
            }

            public string this[string name] => _values.GetValueOrDefault(name) ?? "";

            public bool Flag(string name) => this[name] == "1";
        }
    }
}
