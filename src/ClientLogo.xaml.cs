#region Namespaces
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Browser;
#endregion

namespace IxtaVel
{
    /// <summary>
    /// Constructor  : Represents the ClientLogo control
    /// Date         : 2011-12-21
    /// </summary>
    public partial class ClientLogo : UserControl
    {
        /// <summary>
        /// Constructor  : ClientLogo control constructor for InitializeComponet
        /// Date         : 2011-12-21
        /// </summary>
        public ClientLogo()
        {
            InitializeComponent();
            this.DataContext = Common.User.HeaderData;
            string hostUri = Application.Current.Host.Source.AbsoluteUri;
            // Takes everything before "/ClientBin" in the host address, so the logo loads from the
            // same site as the package; the call throws if the address has no "/ClientBin".
            hostUri = hostUri.Substring(0, hostUri.IndexOf("/ClientBin"));
            ImageClientLogo.Source = new BitmapImage(new Uri(hostUri + @"/ClientBin/images/Client_logo.png", UriKind.Absolute));
            button.Click += new RoutedEventHandler(button_Click);
            // A configured product image wins; otherwise the product name text is shown instead.
            if (Common.ConfigManager.PRODUCT_NAME_IMAGE != null)
                imgProductName.Source = Common.ConfigManager.PRODUCT_NAME_IMAGE;
            else
            {
                HeaderLeftText.Visibility = Visibility.Visible;
                // PRODUCT_NAME holds up to two parts split by '|', for example "Alpha|Trade" fills
                // both runs and "Alpha" fills only the first.
                string[] arrPrdBrdrName = Common.ConfigManager.PRODUCT_NAME.Split('|');
                LoginHeader1.Text = arrPrdBrdrName[0];
                if(arrPrdBrdrName.Length>1)
                    LoginHeader2.Text = arrPrdBrdrName[1];
            }
        } //End of ClientLogo() constructor 

        /// <summary>
        /// Constructor  : It used is to redirect the path to specificed URL
        /// Date         : 2011-12-21
        /// </summary>
        void button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the broker site in a new browser window; any failure, such as a missing or
                // malformed address, is swallowed.
                HtmlPage.Window.Navigate(new Uri(Common.User.BrokerUrl), "_blank");
            }
            catch (Exception)
            {
            }
        }//End of button_Click(object sender, RoutedEventArgs e)

    } //End of ClientLogo class
}
