/*
 * WPF validation rule that passes only when nothing exists at the given path yet. It uses
 * ZetaLongPaths helpers, so long paths are handled.
 */
using System.Globalization;
using System.Windows.Controls;

using BusinessLayer.Common.Messaging;

using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class PathExistsValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }

            var stringValue = value as string;

            if (string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }

            // Both checks run before either result is used. A file takes precedence, so its
            // message is shown first.
            var file = ZlpIOHelper.FileExists(stringValue);
            var dir = ZlpIOHelper.DirectoryExists(stringValue);

            if (file)
            {
                return new ValidationResult(false, Messages.GetText("AlreadyExistsFileWarningToolTip"));
            }

            if (dir)
            {
                return new ValidationResult(false, Messages.GetText("AlreadyExistsDirectoryWarningToolTip"));
            }

            return new ValidationResult(true, null);
        }
    }
}
