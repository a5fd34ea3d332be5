/*
 * WPF validation rule that ignores its input. It fails with a warning while
 * GeneralConfiguration.IsShowPackageNameWarning is set, and passes otherwise.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class ShowPackageNameWarningValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!GeneralConfiguration.IsShowPackageNameWarning)
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, Messages.GetText("WarningToolTipAutomaticaly"));
        }
    }
}
