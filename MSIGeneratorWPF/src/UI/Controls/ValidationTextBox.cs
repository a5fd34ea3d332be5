using MSIGeneratorWPF.BAL.Controls;

namespace MSIGeneratorWPF.UI.Controls
{
    /// <summary>
    /// The text box with warning and error rules of the settings controls: the
    /// <see cref="CustomValidationTextBox"/>.
    /// </summary>
    public class ValidationTextBox : CustomValidationTextBox
    {
    }
}
