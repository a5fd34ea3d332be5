/*
 * WPF validation rule that rejects null, non-string, empty and whitespace-only inventory names
 * with one message.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class InventoryNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (String.IsNullOrWhiteSpace(value as string))
            {
                return new ValidationResult(false, Messages.GetText("Inventory_Name_is_Empty"));
            }

            return new ValidationResult(true, null);
        }
    }
}
