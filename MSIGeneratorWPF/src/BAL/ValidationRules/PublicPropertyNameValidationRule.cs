/*
 * WPF validation rule for public property names. It checks the name against a regex, a length
 * limit and emptiness, and passes null.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Name must contain [a-zA-Z][_A-Za-z0-9]+ chars only.
    /// </summary>
    public class PublicPropertyNameValidationRule : ValidationRule
    {
        // ReSharper disable once InconsistentNaming
        private static readonly Regex validationRegex =
            new Regex(
                "^[a-z_][a-z_\\.\\d]{0,30}$",
                RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant |
                RegexOptions.IgnoreCase);

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(true, null);
            }

            // ToString means any value type is validated by its text form.
            var val = value.ToString();
            if (string.IsNullOrEmpty(val))
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_EMPTY"));
            }

            // Anything longer than 31 characters already fails the pattern below, which allows one
            // first character plus at most 30 more. A 40-character name therefore gets the
            // invalid-character message, not this one.
            if (val.Length > 70)
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_TOOLONG"));
            }

            // The pattern ignores case: a letter or underscore first, then letters, digits,
            // underscores or dots. "My.Prop_1" passes; "1Prop" fails.
            if (!validationRegex.IsMatch(val))
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_INVALIDCHAR"));
            }

            return new ValidationResult(true, null);
        }
    }
}
