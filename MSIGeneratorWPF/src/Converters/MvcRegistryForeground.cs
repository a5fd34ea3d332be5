/*
 * Chooses the text brush for a registry tree item from any mix of bound values.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace MSIGeneratorWPF.Converters
{
    class MvcRegistryForeground : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var currentBranchViewItem = 0;
            bool highLightFeatureIsOn = true;
            // Values whose text parses as an int set the item count, and values that parse as a
            // bool set the highlight flag. For each kind, the last such value wins.
            foreach (var value in values)
            {
                bool boolValue;
                int intValue;
                if(int.TryParse(value.ToString(),out intValue))
                    currentBranchViewItem = intValue;
                else if (bool.TryParse(value.ToString(), out boolValue))
                {
                    highLightFeatureIsOn = boolValue;
                }
            }

            // Examples: {3, true} or just {3} give the first brush, because the flag starts true.
            // {3, false} or {0, true} give the second brush.
            if (currentBranchViewItem > 0 & highLightFeatureIsOn)
            {
                return new SolidColorBrush(Color.FromArgb(255, 4, 34, 113));
            }
            return new SolidColorBrush(Color.FromArgb(255, 136, 136, 136));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("Not implemented");
        }
    }
}
