using System;
using System.Globalization;
using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// A validation rule whose check is a method of the wrapper that owns the value, so the check
    /// can depend on the wrapper's other settings.
    /// </summary>
    public class BindedValidationRule : ValidationRule
    {
        private readonly Func<object, ValidationResult> validate;

        public BindedValidationRule(Func<object, ValidationResult> validate)
        {
            this.validate = validate;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return validate(value);
        }
    }
}
