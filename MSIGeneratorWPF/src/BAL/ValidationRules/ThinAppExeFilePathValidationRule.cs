/*
 * WPF validation rule that treats the value as a folder and passes only if the configured ThinApp
 * executable exists in it.
 */
using System.Globalization;
using System.IO;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    internal class ThinAppExeFilePathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("Path_cannot_be_empty"));
            }

            // The text form is used, so the value may be of any type.
            var val = value.ToString();

            // Whitespace fails before Path.Combine runs. Otherwise the file checked is the folder
            // joined with GeneralConfiguration.ThinAppExeFileName.
            if (string.IsNullOrWhiteSpace(val) ||
                !new FileInfo(Path.Combine(val, GeneralConfiguration.ThinAppExeFileName)).Exists)
            {
                return new ValidationResult(false, Messages.GetText("Can_not_find_ThinApp_builder"));
            }

            return new ValidationResult(true, null);
        }
    }
}
