/*
 * WPF validation rule that requires an existing profiles folder. Null, empty and missing folders
 * all get the same message.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class ProfilesFolderPathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnProfPath"));
            }

            var stringValue = value as string;

            if (string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnProfPath"));
            }

            // ZlpDirectoryInfo lets folders beyond the classic path length limit be checked.
            var folder = new ZlpDirectoryInfo(stringValue);

            if (!folder.Exists)
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnProfPath"));
            }

            return new ValidationResult(true, null);
        }
    }
}
