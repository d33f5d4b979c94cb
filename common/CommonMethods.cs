using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace IxtaVel.Common
{
    /// <summary>
    /// Small helpers shared by the forms: the query string's base64 values, the site's base
    /// address, and looking up a named child of a panel.
    /// </summary>
    public static class CommonMethods
    {
        /// <summary>
        /// Decodes a base64 value of the page's query string (e.g. uId, tkn) to its UTF-8 text.
        /// A '+' that URL decoding turned into a space, the URL-safe alphabet ('-', '_') and
        /// missing padding are accepted. A null value gives an empty string; a value that is not
        /// base64 throws FormatException.
        /// </summary>
        public static string DecodeToBase64(string strEncoded)
        {
            if (strEncoded == null)
                return string.Empty;

            string value = strEncoded.Trim().Replace(' ', '+').Replace('-', '+').Replace('_', '/');
            if (value.Length % 4 != 0)
                value = value.PadRight(value.Length + 4 - value.Length % 4, '=');

            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// The first child of the collection whose Name is the given one, or null.
        /// </summary>
        public static FrameworkElement GetElementByName(this UIElementCollection children, string name)
        {
            if (children == null)
                return null;

            foreach (UIElement child in children)
            {
                FrameworkElement element = child as FrameworkElement;
                if (element != null && element.Name == name)
                    return element;
            }
            return null;
        }

        /// <summary>
        /// The site's base address: the xap's address cut before "/ClientBin" (for example
        /// "http://srv/app/ClientBin/LoginScreen.xap" gives "http://srv/app"). Without a
        /// "/ClientBin" segment the xap's folder is taken.
        /// </summary>
        internal static string GetBaseUri()
        {
            string uri = Application.Current.Host.Source.AbsoluteUri;
            int index = uri.IndexOf("/ClientBin");
            if (index < 0)
                index = uri.LastIndexOf('/');
            return uri.Substring(0, index);
        }
    }
}
