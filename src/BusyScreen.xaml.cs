/*
 * Loads its XAML layout and stops RING whenever the control is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IxtaVel
{
	public partial class BusyScreen : UserControl
	{
		public BusyScreen()
		{
			this.InitializeComponent();
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			RING.Stop();
		}
	}
}
