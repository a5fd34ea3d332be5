/*
 * Decides whether the button that opens a snapshot's MSI editor is enabled, from five bound
 * values. Positions 0 to 2 are the ThinApp, App-V and InstallerLook flags, and positions 3 and 4
 * are the current and InstallerLook snapshot paths. The flags are checked in that order, and each
 * case needs certain files to exist on disk.
 */
using System;
using System.Windows.Data;
using BusinessLayer.Configurations;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Converters
{
    public class MvcOpenMsiEditorButtonEnabling : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                bool isThinAppSnapshot;
                bool isAppVSnapshot;
                bool isInstallerLookSnapshot;

                // Only the path at position 3 may be null. A null at position 4 throws and is
                // caught below.
                var snapshotCurrentPath = values[3] != null ? values[3].ToString() : string.Empty;
                var snapshotInstallerLookPath = values[4].ToString();

                // Each flag is parsed from its text. If any of them does not parse as a bool, the
                // button stays disabled.
                if (!bool.TryParse(values[0].ToString(), out isThinAppSnapshot) ||
                    !bool.TryParse(values[1].ToString(), out isAppVSnapshot) ||
                    !bool.TryParse(values[2].ToString(), out isInstallerLookSnapshot))
                {
                    return false;
                }

                if (isThinAppSnapshot)
                    return false;

                if (isAppVSnapshot)
                {
                    // An App-V snapshot needs both its own file and the configured vendor MSI file
                    // to exist.
                    return (ZlpIOHelper.FileExists(snapshotCurrentPath) && ZlpIOHelper.FileExists(GeneralConfiguration.VendorMsiFileName));
                }
                if (isInstallerLookSnapshot)
                {
                    return ZlpIOHelper.FileExists(snapshotInstallerLookPath);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
