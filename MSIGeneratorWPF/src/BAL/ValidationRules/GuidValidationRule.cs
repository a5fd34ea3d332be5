/*
 * WPF validation rule for a GUID field. It checks input only while the CreateMSI wrapper's
 * ChechGenerateGUIDs option is on; otherwise every value passes.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class GuidValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var stringValue = value as string;

            // The switch is read on every validation, so toggling the option changes the result
            // the next time the binding validates.
            if ((Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper).ChechGenerateGUIDs)
            {
                // A null value or a non-string value fails here, because the as cast turns both
                // into null.
                if (stringValue == null)
                {
                    return new ValidationResult(false, Messages.GetText("EmptyValue"));
                }

                // Empty text is allowed, so the field may be left blank.
                if (stringValue == string.Empty)
                {
                    return new ValidationResult(true, null);
                }

                // Guid.TryParse accepts the standard layouts, for example 32 hex digits with or
                // without hyphens, optionally in braces or parentheses.
                if (Guid.TryParse(stringValue, out _))
                {
                    return new ValidationResult(true, null);
                }
                
                return new ValidationResult(false, Messages.GetText("ErrorNotValidValue"));
            }
                
            return new ValidationResult(true, null);
        }
    }
}
