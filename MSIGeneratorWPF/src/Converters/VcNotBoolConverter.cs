/*
 * Negates a bool both ways, so it can sit on a two-way binding.
 */
using System;
using System.Windows.Data;

namespace MSIGeneratorWPF.Converters
{
    public class VcNotBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool boolValue;
            // Parsing the value's text accepts a bool or a string such as "True". Any other text
            // throws ArgumentException.
            if (bool.TryParse(value.ToString(), out boolValue))
            {
                return !boolValue;
            }

            throw new ArgumentException("Incorrect value to convert. Should be type of bool.");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool boolValue;
            if (bool.TryParse(value.ToString(), out boolValue))
            {
                return !boolValue;
            }

            throw new ArgumentException("Incorrect value to convert. Should be type of bool.");
        }
    }
}
