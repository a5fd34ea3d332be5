/*
 * Maps an action code to a relative image for a WPF one-way binding, with a separate icon set for
 * directory or key entries. Convert splits the value's text on dots, rebuilds a lookup key from
 * the segments, and a switch picks the image. Any key not listed returns null, so the target shows
 * no image.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MSIGeneratorWPF.Converters
{
    public class ActTypeToIcon : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The input is the value's ToString, so any object whose text is a code such as "ins"
            // or "upd.dir" works.
            string actIconValue = value.ToString();
            var parts = actIconValue.Split(new char[] { '.' });
            if (parts.Length == 0)
                return null;

            // A second segment of "dir" or "key" after a non-blank first segment marks a
            // directory-style item, so "upd.dir" becomes "dir.upd" and "2.key" becomes "dir.2".
            // Any other input keeps only its first segment, so "ins.x" becomes "ins".
            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[0].Trim()) && (parts[1].CompareTo("dir") == 0 || parts[1].CompareTo("key") == 0))
            {
                actIconValue = "dir." + parts[0];
            }
            else
            {
                actIconValue = parts[0];
            }

            // Word codes and numeric codes share images: "upd", "3" and "4" all give the edit
            // image, and the "dir." cases repeat the same grouping with directory images.
            switch (actIconValue)
            {
                case "upd":
                case "3":
                case "4":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/edit.gif",
                                     UriKind.Relative));
                        return bitmapImage;
                    }

                case "ins":
                case "2":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/add-item.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }

                case "del":
                case "1":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/delete-item.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }

                // An empty input splits into one empty segment and lands here, so it gets a blank
                // placeholder image rather than null.
                case "":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/empty.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }

                case "dir.upd":
                case "dir.3":
                case "dir.4":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/dir_edit.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }
                case "dir.ins":
                case "dir.2":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/dir_add.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }

                case "dir.del":
                case "dir.1":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/dir_del.png",
                                     UriKind.Relative));
                        return bitmapImage;
                    }
                // These scope names match only when they are the whole key; "machine.dir" becomes
                // "dir.machine" and falls through to default.
                case "machine":
                case "user":
                    {
                        BitmapImage bitmapImage = new BitmapImage(
                            new Uri("Images/environment.ico",
                                     UriKind.Relative));
                        return bitmapImage;
                    }
                // This includes a blank first segment before "dir", as in " .dir", which stays " "
                // and matches no case.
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
