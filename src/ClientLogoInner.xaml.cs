/*
 * Header logo control that binds to Common.User.HeaderData and loads Client_logo.png from the
 * host's ClientBin/images folder. Clicking button opens Common.User.BrokerUrl in a new browser
 * window, and any exception during setup or navigation is caught and ignored.
 */
using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace IxtaVel
{
	public partial class ClientLogoInner : UserControl
	{
		public ClientLogoInner()
		{
			try
			{
				InitializeComponent();
				this.DataContext = Common.User.HeaderData;

				Uri _ServerPath;
				string _sAbsPath;
				_ServerPath = Application.Current.Host.Source; //Server Path
				_sAbsPath = _ServerPath.AbsoluteUri; //Return complete URL
				// Keeps everything before "/ClientBin" in the application's XAP URL; if that
				// marker is absent, IndexOf returns -1, Substring throws, and the catch leaves the
				// control with no logo and no click handler.
				_sAbsPath = _sAbsPath.Substring(0, _sAbsPath.IndexOf("/ClientBin")); //Return only hostname/ip
				ImageClientLogo.Source = new BitmapImage(new Uri(_sAbsPath + "/ClientBin/images/Client_logo.png", UriKind.Absolute));
							
				button.Click+=new RoutedEventHandler(button_Click);
			}
			catch(Exception  e)
			{
				
			}
		}

		void button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				HtmlPage.Window.Navigate(new Uri(Common.User.BrokerUrl), "_blank");	
			}
			catch(Exception  e1)
			{
				
			}
		}
	}
}
