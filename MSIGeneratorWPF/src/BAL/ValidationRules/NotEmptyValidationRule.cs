/*
 * WPF validation rule that passes only a non-empty string. Whitespace passes; null and non-string
 * values fail.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var stringValue = value as string;

            if (!string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, Messages.GetText("EmptyValue"));
        }
    }
}
