/*
 * A user control whose only logic is a write-only ItemsSource property that passes a list of
 * IntroductionTextBoxObject items straight to ItemsControlTextboxes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using IxtaVel;

namespace IxtaVel
{
    public partial class Introduction : UserControl
    {
        public List<IxtaVel.Common.IntroductionTextBoxObject> ItemsSource
        {
            set
            {
                this.ItemsControlTextboxes.ItemsSource = value;
            }

         }
        
        public Introduction()
        {
            InitializeComponent();
        }
    }
}
