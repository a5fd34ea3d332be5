/*
 * WPF validation rule that requires a non-empty string that compiles as a .NET regular expression.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    internal class TestRegExValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var valueStr = value as string;

            if (string.IsNullOrEmpty(valueStr))
            {
                return new ValidationResult(false, Messages.GetText("Value_is_empty"));
            }

            try
            {
                // The pattern is trimmed before compiling, so " a+ " is tested as "a+". The
                // compiled object is thrown away.
                _ = new Regex(valueStr.Trim());
            }
            catch (Exception)
            {
                // Any exception from the Regex constructor, such as an unbalanced "(", marks the
                // pattern invalid.
                return new ValidationResult(false, Messages.GetText("regularexpressionaddedit_tbWarn"));
            }

            return new ValidationResult(true, null);
        }
    }
}
