/*
 * Code-behind for the ClientPromo control; it only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IxtaVel
{
	public partial class ClientPromo : UserControl
	{
		public ClientPromo()
		{
			this.InitializeComponent();
		}
	}
}
