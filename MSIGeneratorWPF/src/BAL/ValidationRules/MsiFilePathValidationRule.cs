/*
 * WPF validation rule that rejects empty MSI paths and paths that FileInfo cannot accept. It does
 * not check whether the file exists.
 */
using System.Globalization;
using System.IO;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class MsiFilePathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }

            var stringValue = value as string;

            if (string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }

            // Building a FileInfo is used only as a syntax test. Invalid characters or unsupported
            // forms make the constructor throw.
            try
            {
                // ReSharper disable once UnusedVariable
                var fi = new FileInfo(stringValue);
            }
            catch (PathTooLongException)
            {
                // It is okay. Path can be long.
            }
            catch
            {
                // Any exception other than PathTooLongException counts as a malformed path.
                return new ValidationResult(false, Messages.GetText("IncorectCharMsiFilePath"));
            }

            return new ValidationResult(true, null);
        }
    }
}
