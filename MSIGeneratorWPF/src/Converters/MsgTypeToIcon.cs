/*
 * Converts a BasicLogEvent.LogType into a flag image for WPF bindings: red for Error, orange for
 * Warning and green for Info. Each matched call builds a new BitmapImage from a relative component
 * URI in the MsiGenerator assembly, and conversion runs one way only.
 */
using BusinessLayer.Common.Events;
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MSIGeneratorWPF.Converters
{
    /// <summary>
    /// Maps a log entry type to a coloured flag icon.
    /// </summary>
    public class MsgTypeToIcon : IValueConverter
    {
        /// <summary>
        /// The value, target type, parameter and culture beyond the value itself are ignored, so
        /// the result depends only on the log type.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast throws on null or on a value of another type.
            var rowInfo = (BasicLogEvent.LogType)value;
            // With no default case, an unmatched value leaves the switch and reaches the null
            // return below.
            switch (rowInfo)
            {
                case BasicLogEvent.LogType.Error:
                    {
                        // A relative URI of this form names a resource compiled into the
                        // MsiGenerator assembly.
                        BitmapImage bitmapImage = new BitmapImage(
                                    new Uri("/MsiGenerator;component/UI/Images/flag_red.png",
                                             UriKind.Relative));
                        return bitmapImage;
                    }

                case BasicLogEvent.LogType.Warning:
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                                    new Uri("/MsiGenerator;component/UI/Images/flag_orange.png",
                                             UriKind.Relative));
                        return bitmapImage;
                    }

                case BasicLogEvent.LogType.Info:
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                                    new Uri("/MsiGenerator;component/UI/Images/flag_green.png",
                                             UriKind.Relative));
                        return bitmapImage;
                    }
            }
            // Log types other than Error, Warn and Info show no icon.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A binding that writes back through this converter throws here.
            throw new NotImplementedException();
        }
    }
}
