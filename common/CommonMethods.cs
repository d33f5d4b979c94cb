using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace IxtaVel.Common
{
    /// <summary>Small helpers of the forms.</summary>
    public static class CommonMethods
    {
        /// <summary>A base64 query string value as text; '+' turned into ' ', the URL-safe alphabet and no padding are accepted.</summary>
        public static string DecodeToBase64(string strEncoded)
        {
            if (strEncoded == null)
                return string.Empty;
            string value = strEncoded.Trim().Replace(' ', '+').Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '=')));
        }

        /// <summary>The first child of the collection with the given Name, or null.</summary>
        public static FrameworkElement GetElementByName(this UIElementCollection children, string name)
        {
            foreach (UIElement child in children)
            {
                FrameworkElement element = child as FrameworkElement;
                if (element != null && element.Name == name)
                    return element;
            }
            return null;
        }

        /// <summary>The site's base address: the xap's address cut before "/ClientBin", else its folder.</summary>
        internal static string GetBaseUri()
        {
            string uri = Application.Current.Host.Source.AbsoluteUri;
            int index = uri.IndexOf("/ClientBin");
            return uri.Substring(0, index < 0 ? uri.LastIndexOf('/') : index);
        }
    }
}
