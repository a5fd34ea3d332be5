/*
 * WPF validation rule for a bare MSI file name. It rejects empty or whitespace input, any
 * character that is invalid in a file name, and any extension other than .msi.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class MsiFileNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }

            var stringValue = value as string;

            if (string.IsNullOrWhiteSpace(stringValue))
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }

            // The invalid set includes path separators, so a full path such as "C:\a\b.msi" fails
            // here. Only a plain name can pass.
            if (stringValue.Any(ch => Path.GetInvalidFileNameChars().Contains(ch)))
            {
                return new ValidationResult(false, Messages.GetText("FileNameInvalidCharsWarningToolTip"));
            }

            // Compares the last extension only, ignoring case. "Setup.MSI" passes; "setup.msi.bak"
            // fails because its extension is ".bak".
            if (!Path.GetExtension(stringValue).Equals(".msi", System.StringComparison.CurrentCultureIgnoreCase))
            {
                return new ValidationResult(false, Messages.GetText("InvalidMSIExtention"));
            }

            return new ValidationResult(true, null);
        }
    }
}
