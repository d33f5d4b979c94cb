// A window holding a web page of the allied site, used out of browser where no page script can open it.
using System;
using C1.Silverlight;

namespace IxtaVel.Common
{
    public partial class LanteTorAllied : C1Window
    {
        /// <summary>
        /// Navigates the window's browser to url (absolute); the header shows the address until
        /// the caller sets its own.
        /// </summary>
        public LanteTorAllied(string url)
        {
            InitializeComponent();
            this.Header = url;
            try
            {
                wbAllied.Source = new Uri(url, UriKind.Absolute);
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("LanteTorAllied.cs", "LanteTorAllied", ex);
            }
        }
    }
}
