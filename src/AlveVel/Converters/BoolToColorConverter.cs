/*
 * Maps a bound boolean to a Brush for one-way WPF bindings. Two colors can be passed as the
 * converter parameter; otherwise the TrueColor and FalseColor properties are used, defaulting to
 * green and red.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace AlveVel.Converters
{
    public class BoolToColorConverter : IValueConverter
    {
        private Brush _trueColor = new SolidColorBrush(Colors.Green);
        private Brush _falseColor = new SolidColorBrush(Colors.Red);

        public Brush TrueColor
        {
            get => _trueColor;
            set => _trueColor = value;
        }

        public Brush FalseColor
        {
            get => _falseColor;
            set => _falseColor = value;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value yields FalseColor. A non-null value that is not a bool throws
            // InvalidCastException at the cast below.
            if (value == null)
                return FalseColor;


            bool boolValue = (bool)value;

            // Nếu parameter có dạng "Color1|Color2"
            if (parameter != null)
            {
                // A parameter such as "Green|#FF0000" splits into two parts, and the first part is
                // used for true. Any other part count, such as "Red" giving one part, falls
                // through to the property brushes.
                var colors = parameter.ToString().Split('|');
                if (colors.Length == 2)
                {
                    try
                    {
                        // An unparsable color name makes this conversion throw. The empty catch
                        // then falls back to TrueColor or FalseColor, so a bad parameter never
                        // surfaces as an error.
                        Brush trueBrush = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(colors[0]));
                        Brush falseBrush = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(colors[1]));

                        return boolValue ? trueBrush : falseBrush;
                    }
                    catch
                    {
                        // Fallback to default colors
                    }
                }
            }

            return boolValue ? TrueColor : FalseColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding must be one-way; writing a brush back throws.
            throw new NotSupportedException();
        }
    }
}
