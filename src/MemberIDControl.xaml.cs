using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IxtaVel
{
	public partial class MemberIDControl : UserControl
	{
		/// <summary>
		/// Code-behind only loads the XAML; the fields bind to the item set as its DataContext.
		/// </summary>
		public MemberIDControl()
		{
			this.InitializeComponent();
		}
	}
}
