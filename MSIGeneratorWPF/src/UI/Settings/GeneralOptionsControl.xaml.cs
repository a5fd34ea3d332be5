namespace MSIGeneratorWPF.UI.Settings
{
    #region Usings

    using System.Windows;
    using System.Windows.Controls;

    #endregion

    /// <summary>
    ///     Interaction logic for GeneralOptionsControl.xaml
    /// </summary>
    public partial class GeneralOptionsControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="GeneralOptionsControl" /> class.
        /// </summary>
        public GeneralOptionsControl()
        {
            // Builds the profile folder box, the profile list and its buttons from the XAML; none
            // of the buttons has a click handler.
            this.InitializeComponent();
        }

        #endregion
    }
}
