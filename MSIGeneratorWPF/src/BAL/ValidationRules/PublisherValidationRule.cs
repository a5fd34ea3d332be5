/*
 * WPF validation rule that requires a publisher name and rejects the placeholder text shown when
 * none is known.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class PublisherValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("PublisherNameWarningToolTip"));
            }

            var stringValue = value as string;

            // string.Equals here is ordinal and case-sensitive, so only the exact lowercase
            // placeholder is rejected.
            if (string.IsNullOrEmpty(stringValue) || stringValue.Equals("<no manufacturer>"))
            {
                return new ValidationResult(false, Messages.GetText("PublisherNameWarningToolTip"));
            }

            return new ValidationResult(true, null);
        }
    }
}
