/*
 * Converts a password-strength score into a label for display, mapping 0 through 4 to "Very Weak"
 * through "Very Strong" and any other integer to "Password Strength"; conversion back is not
 * supported.
 */
using System;
using System.Windows.Data;

namespace IxtaVel
{
    public class StrengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws if value is null or not a boxed int, for example a long or a string.
            int intValue = (int)value;
            switch (intValue)
            {
                case 0:
                    return "Very Weak";
                case 1:
                    return "Weak";
                case 2:
                    return "Good";
                case 3:
                    return "Strong";
                case 4:
                    return "Very Strong";
                default:
                    return "Password Strength";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotSupportedException();
        }
    }
}
