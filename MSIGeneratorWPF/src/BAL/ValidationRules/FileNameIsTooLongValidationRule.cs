/*
 * WPF validation rule that rejects null or empty input and names that are too long. Length is
 * measured on the name returned by FileSystemHelper.GetFileNameWithoutExtension, not on the whole
 * string.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class FileNameIsTooLongValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }

            var stringValue = value as string;

            if (string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }

            // Only this extracted name is compared with
            // GeneralConfiguration.MaxLenghtFileFolderName. The test is strictly greater than, so
            // a name exactly at the limit passes.
            var msiFileName = FileSystemHelper.GetFileNameWithoutExtension(stringValue);

            if (msiFileName.Length > GeneralConfiguration.MaxLenghtFileFolderName)
            {
                return new ValidationResult(false, Messages.GetText("LongFileNameWarningToolTip"));
            }

            return new ValidationResult(true, null);
        }
    }
}
