/*
 * A user control that only loads its markup and has no logic or state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IxtaVel
{
    public partial class ApplicationError : UserControl
    {
        public ApplicationError()
        {
            InitializeComponent();
        }
    }
}
