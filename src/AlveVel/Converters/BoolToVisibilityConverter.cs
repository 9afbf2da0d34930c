/*
 * Turns a bound boolean into Visible or Collapsed. An optional converter parameter names the
 * boolean value that should show the element.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
namespace AlveVel.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return Visibility.Collapsed;

            bool boolValue = (bool)value;

            // Nếu parameter là bool, mapping trực tiếp
            if (parameter != null)
            {
                // bool.Parse accepts "True" or "False" in any case, so the parameter "False" shows
                // the element when the value is false. Any other text throws FormatException
                // during binding.
                bool condition = bool.Parse(parameter.ToString());
                return (boolValue == condition) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Mặc định: true -> Visible, false -> Collapsed
            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
