/*
 * WPF validation rule for identifiers, with two patterns. IsEnvoromentVariables selects which one
 * applies. A null value passes, but a non-string value fails with no message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    internal class IdentifierValidationRule : ValidationRule
    {
        /// <summary>
        /// Default pattern: a letter or underscore first, then letters, digits, underscores or
        /// dots. "_a.b1" passes; "1abc" and "a-b" fail.
        /// </summary>
        private readonly Regex identifierRegex = new Regex("^[_A-Za-z][\\._A-Za-z0-9]*$");

        /// <summary>
        /// Environment-variable pattern: the same as the default but without dots. "PATH_2" passes;
        /// "a.b" fails.
        /// </summary>
        private readonly Regex identifierEnviromentRegex = new Regex("^[a-zA-Z_][a-zA-Z0-9_]*$");

        /// <summary>
        /// When true, the dot-free pattern replaces the default one.
        /// </summary>
        public bool IsEnvoromentVariables { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(true, null);
            }

            var val = value as string;
            if (val == null)
            {
                // Reached only for a value that is not a string. It fails with a null error
                // message.
                return new ValidationResult(false, null);
            }

            if (IsEnvoromentVariables)
            {
                if (!identifierEnviromentRegex.IsMatch(val))
                {
                    return new ValidationResult(false, Messages.GetText("InvalidIdentifierText"));
                }

                return new ValidationResult(true, null);
            }

            if (!identifierRegex.IsMatch(val))
            {
                return new ValidationResult(false, Messages.GetText("InvalidIdentifierText"));
            }

            return new ValidationResult(true, null);
        }
    }
}
