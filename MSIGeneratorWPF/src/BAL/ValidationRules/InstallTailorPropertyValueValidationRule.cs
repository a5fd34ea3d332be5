/*
 * WPF validation rule that requires a non-empty string for a new install-tailoring property value.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class InstallTailorPropertyValueValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var val = value as string;

            // Catches null as well as any value that is not a string.
            if (val == null)
            {
                return new ValidationResult(false, Messages.GetText("WarningInstallTailoringNewPropertyEmptyValue"));
            }

            // Only an empty string can reach this test. Whitespace passes.
            if (string.IsNullOrEmpty(val))
            {
                return new ValidationResult(false, Messages.GetText("WarningInstallTailoringNewPropertyEmptyValue"));
            }

            return new ValidationResult(true, null);
        }
    }
}
