using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IxtaVel
{
    /// <summary>
    /// This is used to Navigation for Usercontrol.
    /// </summary>
    public class UINavigator
    {
        /// <summary>
        /// To Navigate UserControl
        /// </summary>
        public static void Navigate(UserControl objUserControl)
        {
            // Any failure, such as a root visual that is not a Grid, is swallowed, so the screen
            // stays as it was and nothing reports the error.
            try
            {
                /// By now we cast the application's content to our new type
                Grid grid = Application.Current.RootVisual as Grid;
                /// We remove the current usercontrol (if any) from the rootvisual
                grid.Children.Clear();
                /// Now we can safely add our new visual to the rootvisual
                grid.Children.Add(objUserControl);
            }
            catch (Exception)
            {
            }
        }
    }
}
