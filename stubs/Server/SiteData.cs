// Stand-in of the product's web server and WCF service: the site's data (users, settings, messages, links, secret questions), loaded from Data/*.xml and changed by the operations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IxtaVel.Server
{
    /// <summary>A user of the site and his state; the operations change it for the life of the process.</summary>
    public class SiteUser
    {
        public string UserId, GroupId, Password, Ptn, Email, SecretQuestionCode, SecretAnswer;
        public string UserCode, GroupCode, ManagerIP;
        public bool Locked, PasswordExpired, LoggedIn;
        public int FailedLogins;
        /// <summary>Second factor at login: SSOEnabled with AuthVendorId not "0". CipherCode is the current 2FA code (also asked when a password changes).</summary>
        public bool SSOEnabled;
        public string AuthVendorId, CipherCode;
        public int FailedCipherTries;
        public bool SecondFactorPassed;
        public string SSOToken;
        /// <summary>Session token handed out by the last login.</summary>
        public string OCToken;
        public string LastProductCode;
        public int Logins, Logouts, PreferencesSaved;
        public Dictionary<string, string> Preferences = new Dictionary<string, string>();
    }

    /// <summary>A mail the site sent (written to the console and kept here).</summary>
    public class SentMail
    {
        public string To, UserId, Subject, Body;
        /// <summary>What the mail handed out (null when it did not).</summary>
        public string NewPassword, NewPtn, NewCipherCode;
    }

    /// <summary>Everything the site knows. Operations lock on this object.</summary>
    public class SiteData
    {
        /// <summary>Application parameters (web.config appSettings): ConfigManager's fields and the server's own.</summary>
        public Dictionary<string, string> AppParams = new Dictionary<string, string>();
        /// <summary>The message master: code -> text.</summary>
        public Dictionary<string, string> Messages = new Dictionary<string, string>();
        public List<SiteUser> Users = new List<SiteUser>();
        /// <summary>Footer links: field name -> value (sDisplayName, sNavigateURL, sTarget, sPopupParams, nDisplayMode).</summary>
        public List<Dictionary<string, string>> Links = new List<Dictionary<string, string>>();
        /// <summary>Secret questions: code -> text, in file order.</summary>
        public List<KeyValuePair<string, string>> SecretQuestions = new List<KeyValuePair<string, string>>();
        public List<SentMail> Mails = new List<SentMail>();

        public string Param(string key)
        {
            string v;
            return AppParams.TryGetValue(key, out v) ? v ?? "" : "";
        }

        public int IntParam(string key, int fallback)
        {
            int v;
            return int.TryParse(Param(key), out v) ? v : fallback;
        }

        /// <summary>Message text by code, formatted with args; the code itself when the master lacks it.</summary>
        public string Msg(string code, params object[] args)
        {
            string text;
            if (!Messages.TryGetValue(code, out text)) text = code;
            return args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>The user with this ID (any case) and, when groupId is not empty, this group.</summary>
        public SiteUser FindUser(string userId, string groupId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return null;
            return Users.FirstOrDefault(u => string.Equals(u.UserId, userId.Trim(), StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(groupId) || string.Equals(u.GroupId, groupId.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        public SiteUser User(string userId) { return FindUser(userId, null); }

        /// <summary>The data directory beside the server assembly.</summary>
        public static string DefaultDataDir
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(SiteData).Assembly.Location), "Data"); }
        }

        /// <summary>Reads a fresh copy of the data files.</summary>
        public static SiteData Load(string dir)
        {
            SiteData d = new SiteData();
            foreach (XElement e in XDocument.Load(Path.Combine(dir, "AppParams.xml")).Root.Elements("add"))
                d.AppParams[(string)e.Attribute("key")] = (string)e.Attribute("value") ?? "";
            foreach (XElement e in XDocument.Load(Path.Combine(dir, "Messages.xml")).Root.Elements("Message"))
                d.Messages[(string)e.Attribute("Code")] = (string)e.Attribute("Text") ?? "";
            foreach (XElement e in XDocument.Load(Path.Combine(dir, "Users.xml")).Root.Elements("User"))
            {
                SiteUser u = new SiteUser
                {
                    UserId = A(e, "UserId"), GroupId = A(e, "GroupId"), Password = A(e, "Password"), Ptn = A(e, "Ptn"),
                    Email = A(e, "Email"), SecretQuestionCode = A(e, "SecretQuestionCode"), SecretAnswer = A(e, "SecretAnswer"),
                    UserCode = A(e, "UserCode"), GroupCode = A(e, "GroupCode"), ManagerIP = A(e, "ManagerIP"),
                    Locked = A(e, "Locked") == "1", PasswordExpired = A(e, "PasswordExpired") == "1", LoggedIn = A(e, "LoggedIn") == "1",
                    SSOEnabled = A(e, "SSOEnabled") == "1", AuthVendorId = A(e, "AuthVendorId") == "" ? "0" : A(e, "AuthVendorId"),
                    CipherCode = A(e, "CipherCode"), SSOToken = A(e, "SSOToken")
                };
                foreach (XElement p in e.Elements("Preference"))
                    u.Preferences[A(p, "Key")] = A(p, "Value");
                d.Users.Add(u);
            }
            foreach (XElement e in XDocument.Load(Path.Combine(dir, "Links.xml")).Root.Elements("Link"))
                d.Links.Add(e.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
            foreach (XElement e in XDocument.Load(Path.Combine(dir, "SecretQuestions.xml")).Root.Elements("Question"))
                d.SecretQuestions.Add(new KeyValuePair<string, string>(A(e, "Code"), A(e, "Text")));
            return d;
        }

        static string A(XElement e, string name)
        {
            return (string)e.Attribute(name) ?? "";
        }
    }
}
