/*
 * WPF validation rule that passes null and rejects a value whose text form is empty.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class InstallTailorDirectoryValueValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(true, null);
            }

            // ToString lets any type be checked. Only an empty result fails; whitespace passes.
            if (string.IsNullOrEmpty(value.ToString()))
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_EMPTY"));
            }

            return new ValidationResult(true, null);
        }
    }
}
