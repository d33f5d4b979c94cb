using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace IxtaVel.Common
{
    /// <summary>The chosen culture's texts, from BASE/ClientBin/Resources/CULTURE.xml (Resource Key="English" Value="text").</summary>
    public static class ResourceManager
    {
        public delegate void LoadResourceDictionaryHandler(bool bLoaded);

        /// <summary>Raised (on the UI thread) when a LoadResourceDictionary ends: true when the texts were loaded.</summary>
        public static event LoadResourceDictionaryHandler evtResourceDictionaryLoaded;

        /// <summary>The loaded culture's texts by their English text.</summary>
        public static Dictionary<string, string> ResourceDictionary = new Dictionary<string, string>();

        /// <summary>Downloads the culture's file; its texts replace ResourceDictionary, or on failure the old ones stay.</summary>
        public static void LoadResourceDictionary(string strCulture)
        {
            try
            {
                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.DownloadStringCompleted += client_DownloadStringCompleted;
                client.DownloadStringAsync(new Uri(CommonMethods.GetBaseUri() + "/ClientBin/Resources/" + Uri.EscapeDataString(strCulture ?? string.Empty) + ".xml", UriKind.Absolute));
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ResourceManager.cs", "LoadResourceDictionary", ex);
                evtResourceDictionaryLoaded?.Invoke(false);
            }
        }

        static void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            bool loaded = false;
            try
            {
                if (e.Error != null)
                    throw e.Error;
                Dictionary<string, string> texts = new Dictionary<string, string>();
                foreach (XElement resource in XDocument.Load(new StringReader(e.Result)).Descendants("Resource"))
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
            evtResourceDictionaryLoaded?.Invoke(loaded);
        }

        /// <summary>The loaded culture's text for an English text, or the text itself.</summary>
        public static string GetCultureSpecificValues(string strText)
        {
            string value;
            return strText != null && ResourceDictionary.TryGetValue(strText, out value) ? value : strText;
        }
    }
}
