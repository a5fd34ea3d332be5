/*
 * Turns a permission rule's State into a 16x16 operation icon for a one-way binding. Added,
 * Changed and Removed each have their own image. Any other state returns null, so no icon shows.
 */
using BusinessLayer;
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MSIGeneratorWPF.Converters
{
    public class PermsRuleStateToIcon : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed State. Unboxing anything else, or null, throws instead of
            // returning null.
            switch ((State)value)
            {
                case State.Added:
                    {
                        // The pack-style path loads the image from the MsiGenerator assembly's
                        // UI/Images resources, not from a loose file.
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("/MsiGenerator;component/UI/Images/operation_plus_16x16.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }

                case State.Changed:
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("/MsiGenerator;component/UI/Images/operation_edit_16x16.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }

                case State.Removed:
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("/MsiGenerator;component/UI/Images/operation_delete_16x16.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
