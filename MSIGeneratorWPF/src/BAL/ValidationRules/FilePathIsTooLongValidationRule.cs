/*
 * WPF validation rule that rejects null or empty paths and paths longer than the configured
 * folder/file name limit.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class FilePathIsTooLongValidationRule : ValidationRule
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

            // Counts the whole string, including directory parts. The file-name rule applies the
            // same limit only to the name. A length equal to the limit passes.
            if (stringValue.Length > GeneralConfiguration.MaxLenghtFileFolderName)
            {
                return new ValidationResult(false, Messages.GetText("FilePathLongWarningToolTip"));
            }

            return new ValidationResult(true, null);
        }
    }
}
