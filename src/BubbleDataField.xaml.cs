/*
 * Code-behind that only loads the BubbleDataField XAML layout and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IxtaVel
{
	public partial class BubbleDataField : UserControl
	{
		public BubbleDataField()
		{
			this.InitializeComponent();
		}
	}
}
