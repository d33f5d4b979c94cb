// Stand-in of the product's web server and WCF service: the site's data, loaded from Data/*.xml and changed by the operations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace IxtaVel.Server
{
    /// <summary>A user of the site and his state (loaded from the attributes of the same names; "1" is true).</summary>
    public class SiteUser
    {
        public string UserId, GroupId, Password, Ptn, Email, SecretQuestionCode, SecretAnswer, UserCode, GroupCode, ManagerIP;
        public bool Locked, PasswordExpired, LoggedIn;
        public int FailedLogins, FailedCipherTries;
        /// <summary>Second factor at login: SSOEnabled with AuthVendorId not "0"; CipherCode is the current code.</summary>
        public bool SSOEnabled;
        public string AuthVendorId, CipherCode, SSOToken;
        /// <summary>Session token of the last login.</summary>
        public string OCToken;
        public Dictionary<string, string> Preferences = new Dictionary<string, string>();
    }

    /// <summary>A mail the site sent (also written to the console).</summary>
    public class SentMail
    {
        public string To, UserId, Subject, Body;
    }

    /// <summary>Everything the site knows. Operations lock on this object.</summary>
    public class SiteData
    {
        /// <summary>Application parameters (web.config appSettings), messages by code, footer links, secret questions (code, text).</summary>
        public Dictionary<string, string> AppParams = new Dictionary<string, string>();
        public Dictionary<string, string> Messages = new Dictionary<string, string>();
        public List<SiteUser> Users = new List<SiteUser>();
        public List<Dictionary<string, string>> Links = new List<Dictionary<string, string>>();
        public List<KeyValuePair<string, string>> SecretQuestions = new List<KeyValuePair<string, string>>();
        public List<SentMail> Mails = new List<SentMail>();

        public string Param(string key)
        {
            return AppParams.GetValueOrDefault(key) ?? "";
        }

        public int IntParam(string key, int fallback)
        {
            int v;
            return int.TryParse(Param(key), out v) ? v : fallback;
        }

        /// <summary>Message text by code, formatted with args; the code itself when the master lacks it.</summary>
        public string Msg(string code, params object[] args)
        {
            string text = Messages.GetValueOrDefault(code, code);
            return args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>The user with this ID (any case) and, when groupId is not empty, this group.</summary>
        public SiteUser FindUser(string userId, string groupId)
        {
            return Users.FirstOrDefault(u => string.Equals(u.UserId, userId.Trim(), StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(groupId) || string.Equals(u.GroupId, groupId.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Reads a fresh copy of the data files (dir null: Data beside the assembly).</summary>
        public static SiteData Load(string dir)
        {
            dir = dir ?? Path.Combine(Path.GetDirectoryName(typeof(SiteData).Assembly.Location), "Data");
            Func<string, string, IEnumerable<XElement>> read = (file, name) => XDocument.Load(Path.Combine(dir, file)).Root.Elements(name);
            SiteData d = new SiteData();
            foreach (XElement e in read("AppParams.xml", "add"))
                d.AppParams[Attr(e, "key")] = Attr(e, "value");
            foreach (XElement e in read("Messages.xml", "Message"))
                d.Messages[Attr(e, "Code")] = Attr(e, "Text");
            foreach (XElement e in read("Users.xml", "User"))
            {
                SiteUser u = new SiteUser();
                foreach (FieldInfo fi in typeof(SiteUser).GetFields())
                    if (fi.FieldType == typeof(string)) fi.SetValue(u, Attr(e, fi.Name));
                    else if (fi.FieldType == typeof(bool)) fi.SetValue(u, Attr(e, fi.Name) == "1");
                if (u.AuthVendorId == "") u.AuthVendorId = "0";
                foreach (XElement p in e.Elements("Preference"))
                    u.Preferences[Attr(p, "Key")] = Attr(p, "Value");
                d.Users.Add(u);
            }
            foreach (XElement e in read("Links.xml", "Link"))
                d.Links.Add(e.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
            foreach (XElement e in read("SecretQuestions.xml", "Question"))
                d.SecretQuestions.Add(new KeyValuePair<string, string>(Attr(e, "Code"), Attr(e, "Text")));
            return d;
        }

        static string Attr(XElement e, string name)
        {
            return (string)e.Attribute(name) ?? "";
        }
    }
}
