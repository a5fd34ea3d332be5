/*
 * WPF validation rule that requires an existing snapshot folder. Null, empty and missing folders
 * share one message.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class SnapshotFolderValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("configuration_SnapshotFolderDoesntExist"));
            }

            var stringValue = value as string;

            if (string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(false, Messages.GetText("configuration_SnapshotFolderDoesntExist"));
            }

            // ZlpDirectoryInfo is used so that long paths can still be checked for existence.
            var folder = new ZlpDirectoryInfo(stringValue);

            if (!folder.Exists)
            {
                return new ValidationResult(false, Messages.GetText("configuration_SnapshotFolderDoesntExist"));
            }

            return new ValidationResult(true, null);
        }
    }
}
