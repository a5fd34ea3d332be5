namespace MSIGeneratorWPF.BAL.Wrappers
{
    using System.Windows;

    /// <summary>
    /// How one button of the <see cref="MessageBoxShowWrapper"/> box looks: its text, whether it
    /// is shown and whether it is the default button.
    /// </summary>
    public class ButtonInfo
    {
        public string Content { get; set; }

        public Visibility Visibility { get; set; }

        public bool IsDefault { get; set; }
    }
}
