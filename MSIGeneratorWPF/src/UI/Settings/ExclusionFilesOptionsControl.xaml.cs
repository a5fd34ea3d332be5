namespace MSIGeneratorWPF.UI.Settings
{
    #region Usings

    using System.Windows;
    using System.Windows.Controls;

    #endregion

    /// <summary>
    ///     Interaction logic for ExclusionFilesOptionsControl.xaml
    /// </summary>
    public partial class ExclusionFilesOptionsControl
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ExclusionFilesOptionsControl" /> class.
        /// </summary>
        public ExclusionFilesOptionsControl()
        {
            // Builds the ListView and the Add, Edit, Rename and Remove buttons from the XAML; no
            // handlers are wired here, so the buttons do nothing yet.
            this.InitializeComponent();
        }

        #endregion
    }
}
