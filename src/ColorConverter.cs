/*
 * Turns an integer password-strength score into a brush from the application resources for data
 * binding. Scores 0 through 4 pick PwdVeryWeak up to PwdVeryStrong, and any other integer falls
 * back to the very weak brush.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace IxtaVel
{
    public class ColorConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // value must be a boxed int: a null, a long or a string throws here instead of
            // reaching the default case.
            switch ((int)value)
            {
                case 0:
                    return Application.Current.Resources["PwdVeryWeak"] as System.Windows.Media.SolidColorBrush;
                case 1:
                    return Application.Current.Resources["PwdWeak"] as System.Windows.Media.SolidColorBrush;
                case 2:
                    return Application.Current.Resources["PwdGood"] as System.Windows.Media.SolidColorBrush;
                case 3:
                    return Application.Current.Resources["PwdStrong"] as System.Windows.Media.SolidColorBrush;
                case 4:
                    return Application.Current.Resources["PwdVeryStrong"] as System.Windows.Media.SolidColorBrush;
                default:
                    return Application.Current.Resources["PwdVeryWeak"] as System.Windows.Media.SolidColorBrush;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the score-to-brush direction is supported, so bindings that use this converter
            // must not be TwoWay.
            throw new NotSupportedException();
        }

        #endregion
    }

}
