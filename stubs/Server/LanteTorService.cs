// Stand-in of the product's WCF service LanteTorWCF: runs each operation of ServiceOperations on the site's data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IxtaVel.Common;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Server
{
    /// <summary>The service's operations. Each answer comes from the request and the data.</summary>
    public class LanteTorService
    {
        readonly SiteData data;
        readonly TextWriter log;

        public LanteTorService(SiteData data, TextWriter log)
        {
            this.data = data;
            this.log = log;
        }

        public SLResponse GetLinksDetail()
        {
            lock (data)
                return Answer("", "", true, Set(Table(data.Links)));
        }

        public SLResponse ProcessRequest(SLRequest request)
        {
            if (request == null) return Answer("", "Empty request", false);
            if (request.ModuleId != ServiceOperations.Module)
                return Answer("", "Unknown module " + request.ModuleId, false);
            Fields f = new Fields(request.RequestSLDataSet);
            lock (data)
            {
                switch (request.OperationCode)
                {
                    case ServiceOperations.GetAppParams: return GetAppParams();
                    case ServiceOperations.Login: return Login(f);
                    case ServiceOperations.Logout: return Logout(f);
                    case ServiceOperations.SavePreferences: return SavePreferences(f, request.RequestSLDataSet);
                    case ServiceOperations.GetAuthSettings: return GetAuthSettings(f);
                    case ServiceOperations.AuthenticateUser: return AuthenticateUser(f);
                    case ServiceOperations.GetCipherType: return Answer("", data.Param("CIPHER_TYPE"), true);
                    case ServiceOperations.GetSecretQuestions:
                        return Answer("", "", true, Set(Table(data.SecretQuestions.Select(q => Row("sSecretQuestion", q.Value, "nSecretQuestCode", q.Key)))));
                    case ServiceOperations.ValidateUser: return ValidateUser(f);
                    case ServiceOperations.ResetPassword: return ResetPassword(f);
                    case ServiceOperations.UnlockAccount: return UnlockAccount(f);
                    case ServiceOperations.ResetCipher: return ResetCipher(f);
                    default: return Answer("", "Unknown operation " + request.OperationCode, false);
                }
            }
        }

        SLResponse GetAppParams()
        {
            return Answer("", "", true, Set(
                Table(data.AppParams.Select(p => Row("Key", p.Key, "Value", p.Value))),
                Table(data.Messages.Select(m => Row("Code", m.Key, "Text", m.Value)))));
        }

        SLResponse Login(Fields f)
        {
            SiteUser u;
            if (f.Flag("IsSSO"))
            {
                // The page passed uId and tkn; the token must be the user's current SSO token.
                string token = f["SSOToken"];
                u = token == "" ? null : data.Users.FirstOrDefault(x => x.SSOToken == token
                    && (f["UserId"] == "" || string.Equals(x.UserId, f["UserId"], StringComparison.OrdinalIgnoreCase)));
                if (u == null) return Answer("10005", data.Msg("10005"), false);
            }
            else
            {
                u = data.FindUser(f["UserId"], f["GroupId"]);
                if (u == null) return Answer("10002", data.Msg("10002"), false);
                if (u.Locked) return Answer("10003", data.Msg("10003"), false);
                if (u.Password != f["Password"])
                {
                    u.FailedLogins++;
                    int left = data.IntParam("LOGIN_MAX_ATTEMPTS", 3) - u.FailedLogins;
                    if (left <= 0)
                    {
                        u.Locked = true;
                        return Answer("10003", data.Msg("10003"), false);
                    }
                    return Answer("10001", data.Msg("10001", left), false);
                }
                u.FailedLogins = 0;
            }
            if (u.Locked) return Answer("10003", data.Msg("10003"), false);

            string code = "10000";
            string newPassword = f["NewPassword"];
            if (newPassword != "")
            {
                int max = data.IntParam("PASSWORD_LENGTH", 12), min = data.IntParam("PASSWORD_MIN_LENGTH", 6);
                if (newPassword == u.Password || newPassword.Length < min || newPassword.Length > max)
                    return Answer("10009", data.Msg("10009", min, max), false);
                u.Password = newPassword;
                u.PasswordExpired = false;
                log.WriteLine("server: password of {0} changed", u.UserId);
                code = "10006";
            }
            else if (u.PasswordExpired)
                return Answer("10007", data.Msg("10007"), false);
            else if (u.LoggedIn && !f.Flag("ForceLogin"))
                return Answer("10008", data.Msg("NNSL251"), true, UserSet(u));

            u.LoggedIn = true;
            u.Logins++;
            u.SecondFactorPassed = false;
            u.LastProductCode = f["ProductCode"];
            u.OCToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            log.WriteLine("server: {0} logged in (code {1}, product {2})", u.UserId, code, u.LastProductCode);
            return Answer(code, "", true, UserSet(u));
        }

        SLDataSet UserSet(SiteUser u)
        {
            return Set(
                Table(new[] { Row("UserId", u.UserId, "GroupId", u.GroupId, "UserCode", u.UserCode, "GroupCode", u.GroupCode,
                    "ManagerIP", u.ManagerIP, "OCToken", u.OCToken ?? "", "SSOEnabled", u.SSOEnabled ? "1" : "0", "AuthVendorId", u.AuthVendorId) }),
                Table(u.Preferences.Select(p => Row("Key", p.Key, "Value", p.Value))));
        }

        SLResponse Logout(Fields f)
        {
            SiteUser u = data.FindUser(f["UserId"], f["GroupId"]);
            if (u == null) return Answer("", data.Msg("10002"), false);
            u.LoggedIn = false;
            u.SecondFactorPassed = false;
            u.Logouts++;
            log.WriteLine("server: {0} logged out", u.UserId);
            return Answer("", "", true);
        }

        SLResponse SavePreferences(Fields f, SLDataSet set)
        {
            SiteUser u = data.FindUser(f["UserId"], f["GroupId"]);
            if (u == null) return Answer("", data.Msg("10002"), false);
            SLDataTable prefs;
            u.Preferences.Clear();
            if (set.Tables.TryGetValue("1", out prefs) && prefs != null)
                foreach (SLDataRow r in prefs.Rows.Values)
                    if (r["Key"] != null) u.Preferences[r["Key"].ToString()] = Convert.ToString(r["Value"]);
            u.PreferencesSaved++;
            log.WriteLine("server: preferences of {0} saved ({1})", u.UserId, u.Preferences.Count);
            return Answer("", "", true);
        }

        SLResponse GetAuthSettings(Fields f)
        {
            SiteUser u = data.FindUser(f["UserId"], f["GroupId"]);
            if (u == null) return Answer("", data.Msg("10002"), false);
            return Answer("", "", true, Set(Table(new[] { Row("AuthVendorId", u.AuthVendorId, "SSOEnabled", u.SSOEnabled ? "1" : "0") })));
        }

        SLResponse AuthenticateUser(Fields f)
        {
            SiteUser u = data.FindUser(f["UserId"], f["GroupId"]);
            if (u == null) return Answer("", data.Msg("10002"), false, HideRegenerate(false));
            int max = data.IntParam("AUTH_MAX_ATTEMPTS", 3);
            if (u.FailedCipherTries >= max)
                return Answer("", data.Msg("11007"), false, HideRegenerate(true));
            if (!string.IsNullOrEmpty(u.CipherCode) && f["OTP"] == u.CipherCode)
            {
                u.FailedCipherTries = 0;
                u.SecondFactorPassed = true;
                return Answer("", "", true, HideRegenerate(false));
            }
            u.FailedCipherTries++;
            if (u.FailedCipherTries >= max)
                return Answer("", data.Msg("11007"), false, HideRegenerate(true));
            return Answer("", data.Msg("11006", max - u.FailedCipherTries), false, HideRegenerate(false));
        }

        SLDataSet HideRegenerate(bool hide)
        {
            return Set(Table(new[] { Row("HideRegenerate", hide ? "1" : "0") }));
        }

        /// <summary>The forgot-password check: user (and group when given), e-mail and, when the site asks for it, the secret question and answer.</summary>
        SiteUser CheckDetails(Fields f, out string msg)
        {
            SiteUser u = data.FindUser(f["UserId"], f["GroupId"]);
            bool ok = u != null && string.Equals(u.Email, f["EmailId"].Trim(), StringComparison.OrdinalIgnoreCase);
            if (ok && data.Param("SECRET_QUEANS_STATUS") == "ON")
                ok = u.SecretQuestionCode == f["SecretQuestionCode"]
                    && string.Equals(u.SecretAnswer.Trim(), f["SecretAnswer"].Trim(), StringComparison.OrdinalIgnoreCase);
            msg = ok ? "" : data.Msg("11001");
            return ok ? u : null;
        }

        SLResponse ValidateUser(Fields f)
        {
            string msg;
            SiteUser u = CheckDetails(f, out msg);
            return Answer("", msg, u != null);
        }

        SLResponse ResetPassword(Fields f)
        {
            string msg;
            SiteUser u = CheckDetails(f, out msg);
            if (u == null) return Answer("", msg, false);
            switch (f["SendMode"])
            {
                case "0":
                case "1":
                case "2":
                    if (u.Locked) return Answer("", data.Msg("11008"), false);
                    SentMail mail = new SentMail { To = u.Email, UserId = u.UserId, Subject = data.Msg("MAIL_RESET_SUBJECT") };
                    List<string> lines = new List<string>();
                    if (f["SendMode"] != "1")
                    {
                        u.Password = mail.NewPassword = NewSecret("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 8);
                        u.PasswordExpired = false;
                        u.FailedLogins = 0;
                        lines.Add(data.Msg("MAIL_NEW_PASSWORD", mail.NewPassword));
                    }
                    if (f["SendMode"] != "0")
                    {
                        u.Ptn = mail.NewPtn = NewSecret("0123456789", 6);
                        lines.Add(data.Msg("MAIL_NEW_PTN", mail.NewPtn));
                    }
                    mail.Body = string.Join(Environment.NewLine, lines);
                    Send(mail);
                    return Answer("", "", true);
                case "9":
                    return Answer("", u.Locked ? data.Msg("11008") : data.Msg("11002"), false);
                case "99":
                    return Answer("", "", true);
                default:
                    return Answer("", data.Msg("11009"), false);
            }
        }

        SLResponse UnlockAccount(Fields f)
        {
            string msg;
            SiteUser u = CheckDetails(f, out msg);
            if (u == null) return Answer("", msg, false);
            if (!u.Locked) return Answer("", data.Msg("11002"), false);
            u.Locked = false;
            u.FailedLogins = 0;
            log.WriteLine("server: {0} unlocked", u.UserId);
            return Answer("", data.Msg("11003"), true);
        }

        SLResponse ResetCipher(Fields f)
        {
            string msg;
            SiteUser u = CheckDetails(f, out msg);
            if (u == null) return Answer("", msg, false);
            u.CipherCode = NewSecret("0123456789", 6);
            u.FailedCipherTries = 0;
            Send(new SentMail { To = u.Email, UserId = u.UserId, Subject = data.Msg("MAIL_CIPHER_SUBJECT"),
                NewCipherCode = u.CipherCode, Body = data.Msg("MAIL_NEW_CIPHER", u.CipherCode) });
            return Answer("", data.Msg("11005"), true);
        }

        void Send(SentMail mail)
        {
            data.Mails.Add(mail);
            log.WriteLine("server: mail to {0} ({1}): {2}{3}{4}", mail.To, mail.UserId, mail.Subject, Environment.NewLine, mail.Body);
        }

        static string NewSecret(string alphabet, int length)
        {
            char[] c = new char[length];
            for (int i = 0; i < length; i++) c[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(c);
        }

        static SLResponse Answer(string code, string msg, bool status, SLDataSet set = null)
        {
            return new SLResponse { ResponseCode = code, ResponseMsg = msg, ResponseStatus = status, ResponseSLDataSet = set ?? new SLDataSet() };
        }

        static SLDataSet Set(params SLDataTable[] tables)
        {
            SLDataSet s = new SLDataSet();
            for (int i = 0; i < tables.Length; i++) s.Tables[i.ToString()] = tables[i];
            return s;
        }

        static SLDataTable Table(IEnumerable<Dictionary<string, string>> rows)
        {
            SLDataTable t = new SLDataTable();
            foreach (Dictionary<string, string> r in rows)
                t.Rows[t.Rows.Count] = new SLDataRow { Fields = new Dictionary<string, string>(r) };
            return t;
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
            readonly Dictionary<string, string> f = new Dictionary<string, string>();

            public Fields(SLDataSet set)
            {
                SLDataTable t;
                SLDataRow r;
                if (set != null && set.Tables != null && set.Tables.TryGetValue("0", out t) && t != null && t.Rows != null
                    && (t.Rows.TryGetValue(0, out r) || (r = t.Rows.Values.FirstOrDefault()) != null) && r.Fields != null)
                    f = r.Fields;
            }

            public string this[string name]
            {
                get { string v; return f.TryGetValue(name, out v) && v != null ? v : ""; }
            }

            public bool Flag(string name)
            {
                string v = this[name];
                return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
