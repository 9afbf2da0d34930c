/*
 * Maps a bound boolean to a text icon. It uses either two icons given as "trueIcon|falseIcon" in
 * the converter parameter or the TrueIcon and FalseIcon properties.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AlveVel.Converters
{
    public class BoolToIconConverter : IValueConverter
    {
        private string _trueIcon = "\u2501\u25B6";  // Icon khi value = true
        private string _falseIcon = "ầ͡ʻ─╯";  // Icon khi value = false

        public string TrueIcon
        {
            get => _trueIcon;
            set => _trueIcon = value;
        }

        public string FalseIcon
        {
            get => _falseIcon;
            set => _falseIcon = value;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value yields FalseIcon. A non-bool value throws at the cast below.
            if (value == null)
                return FalseIcon;

            bool boolValue = (bool)value;

            if (parameter != null)
            {

                // A parameter " A | B " yields the trimmed parts "A" and "B". A parameter with
                // other than two parts, or with a part that is empty after trimming such as "A| ",
                // is ignored, and the property icons are used.
                var icons = parameter.ToString().Split('|');
                if (icons.Length == 2)
                {
                    string trueIcon = icons[0].Trim();  // Icon khi value = true
                    string falseIcon = icons[1].Trim();  // Icon khi value = false

                    if (!string.IsNullOrEmpty(trueIcon) && !string.IsNullOrEmpty(falseIcon))
                    {
                        return boolValue ? trueIcon : falseIcon;
                    }

                }
            }

            return boolValue ? TrueIcon : FalseIcon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; converting back throws.
            throw new NotSupportedException();
        }
    }
}
