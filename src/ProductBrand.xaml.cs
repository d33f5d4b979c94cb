/*
 * Shows a client logo and extra content loaded at run time. Both addresses are built from the
 * application's host address, cut at its /ClientBin segment. The PNG logo is set directly, while
 * an XML file is fetched asynchronously and its text is added as XAML by the completion handler.
 * When the control unloads, four named storyboards in that loaded content are stopped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


using System;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using System.Windows.Browser;
using System.Net;
using C1.Silverlight;

namespace IxtaVel
{
    public partial class ProductBrand : UserControl
    {
        public ProductBrand()
        {
            InitializeComponent();

            string strLogoPath = Application.Current.Host.Source.AbsoluteUri;
            // Everything before /ClientBin is kept. If the address has no such segment, IndexOf
            // returns -1 and Substring throws, so the control must be hosted under that folder.
            strLogoPath = strLogoPath.Substring(0, strLogoPath.IndexOf("/ClientBin"));
            
            this.ImageClientLogo.Source = new BitmapImage(new Uri(strLogoPath+"/ClientBin/images/Client_logo.png", UriKind.RelativeOrAbsolute));
            string strXmlPath = Application.Current.Host.Source.AbsoluteUri;
            strXmlPath = strXmlPath.Substring(0, strXmlPath.IndexOf("/ClientBin")) + "/ClientBin/" + "Files/ClientLogo.xml";
            Uri xmlUrl = new Uri(strXmlPath, UriKind.Absolute);
            WebClient xmlClient = new WebClient();
            xmlClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(xmlClient_DownloadStringCompleted);
            xmlClient.DownloadStringAsync(xmlUrl);
        }
        FrameworkElement rootObject = null;
        /// <summary>
        /// The downloaded text is parsed as XAML; a failed download adds nothing.
        /// Index 1 places the result after the logo grid, so it draws above it.
        /// </summary>
        void xmlClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null)
                return;
            rootObject = System.Windows.Markup.XamlReader.Load(e.Result) as FrameworkElement;
            this.grid2.Children.Insert(1, rootObject);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (rootObject != null)
            {
                // The loaded XAML must define Storyboard1 through Storyboard4. If the download
                // failed or did not yield a FrameworkElement, rootObject is null and nothing is
                // stopped.
                Storyboard sb1 = rootObject.FindName("Storyboard1") as Storyboard;
                Storyboard sb2 = rootObject.FindName("Storyboard2") as Storyboard;
                Storyboard sb3 = rootObject.FindName("Storyboard3") as Storyboard;
                Storyboard sb4 = rootObject.FindName("Storyboard4") as Storyboard;
                sb1.Stop();
                sb2.Stop();
                sb3.Stop();
                sb4.Stop();
            }
        }
                   
        
    }
}
