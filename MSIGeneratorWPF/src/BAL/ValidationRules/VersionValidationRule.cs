/*
 * WPF validation rule for version strings. It gives a format error when parsing fails and a range
 * error when a part is out of bounds.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    internal class VersionValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var stringValue = value as string;

            // Version.TryParse needs two to four numeric parts. "1" gives the format message;
            // "1.2" parses.
            if (!string.IsNullOrWhiteSpace(stringValue) && Version.TryParse(stringValue, out var result))
            {
                // Major and Minor must be 0 to 255, and Build and Revision 0 to 65535 or absent
                // (-1). "256.0" and "1.2.3.70000" give the range message.
                if (result.Major >= 0
                    && result.Major <= 255
                    && result.Minor >= 0
                    && result.Minor <= 255
                    && (result.Build == -1 || (result.Build >= 0 && result.Build <= 65535))
                    && (result.Revision == -1 || (result.Revision >= 0 && result.Revision <= 65535)))
                {
                    return new ValidationResult(true, null);
                }

                return new ValidationResult(false, Messages.GetText("VersionRange"));
            }

            return new ValidationResult(false, Messages.GetText("VersionFormat"));
        }
    }
}
