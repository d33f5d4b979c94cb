using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace IxtaVel.Common
{
    /// <summary>
    /// The texts of the chosen culture: BASE/ClientBin/Resources/&lt;culture&gt;.xml, read as
    /// <code>&lt;Resources&gt;&lt;Resource Key="English text" Value="text"/&gt;...&lt;/Resources&gt;</code>
    /// A text the culture does not translate stays as it is.
    /// </summary>
    public static class ResourceManager
    {
        public delegate void LoadResourceDictionaryHandler(bool bLoaded);

        /// <summary>Raised when a LoadResourceDictionary ends: true when the texts were loaded.</summary>
        public static event LoadResourceDictionaryHandler evtResourceDictionaryLoaded;

        /// <summary>The loaded culture's texts by their English text.</summary>
        public static Dictionary<string, string> ResourceDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Downloads the culture's file; on success its texts replace ResourceDictionary. The
        /// event comes on the calling (UI) thread; on failure the old texts stay.
        /// </summary>
        public static void LoadResourceDictionary(string strCulture)
        {
            try
            {
                Uri uri = new Uri(CommonMethods.GetBaseUri() + "/ClientBin/Resources/" + Uri.EscapeDataString(strCulture ?? string.Empty) + ".xml", UriKind.Absolute);
                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.DownloadStringCompleted += client_DownloadStringCompleted;
                client.DownloadStringAsync(uri);
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ResourceManager.cs", "LoadResourceDictionary", ex);
                RaiseLoaded(false);
            }
        }

        static void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            bool loaded = false;
            try
            {
                if (e.Error != null)
                    throw e.Error;
                XDocument doc = XDocument.Load(new StringReader(e.Result));
                Dictionary<string, string> texts = new Dictionary<string, string>();
                foreach (XElement resource in doc.Descendants("Resource"))
                {
                    string key = (string)resource.Attribute("Key");
                    if (key != null)
                        texts[key] = (string)resource.Attribute("Value") ?? string.Empty;
                }
                ResourceDictionary = texts;
                loaded = true;
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ResourceManager.cs", "client_DownloadStringCompleted", ex);
            }
            RaiseLoaded(loaded);
        }

        static void RaiseLoaded(bool loaded)
        {
            if (evtResourceDictionaryLoaded != null)
                evtResourceDictionaryLoaded(loaded);
        }

        /// <summary>
        /// The loaded culture's text for an English text, or the text itself.
        /// </summary>
        public static string GetCultureSpecificValues(string strText)
        {
            string value;
            if (strText != null && ResourceDictionary != null && ResourceDictionary.TryGetValue(strText, out value))
                return value;
            return strText;
        }
    }
}
