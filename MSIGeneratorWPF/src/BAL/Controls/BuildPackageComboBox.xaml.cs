/*
 * Provides a build button whose caption and command can be bound from outside. Four boolean
 * package-type properties (MSI, MST, App-V 4.6 and App-V 5.0) each have a change callback. When
 * its value turns true, the callback writes a localized caption from Messages into ButtonText.
 * Setting one flag true does not clear the others, so the caption shows whichever flag most
 * recently changed to true. ClickCommand and ClickCommandParameter are plain stored values with no
 * logic here, so whatever binds to them decides when the command runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// Interaction logic for BuildPackageComboBox.xaml
    /// </summary>
	public partial class BuildPackageComboBox : UserControl
	{
        public BuildPackageComboBox()
		{
			this.InitializeComponent();
        }

        /// <summary>
        /// Defaults to false, and WPF calls OnMsiChecked only when the value actually changes, so
        /// setting true on a flag that is already true does not refresh ButtonText.
        /// </summary>
        public static readonly DependencyProperty IsMsiCheckedProperty = DependencyProperty.Register("IsMsiChecked",
                                                                                                     typeof (bool),
                                                                                                     typeof (
                                                                                                         BuildPackageComboBox
                                                                                                         ),
                                                                                                     new PropertyMetadata
                                                                                                         (false,
                                                                                                          OnMsiChecked));

        public bool IsMsiChecked
        {
            get { return (bool) GetValue(IsMsiCheckedProperty); }
            set { SetValue(IsMsiCheckedProperty, value); }
        }

	    /// <summary>
	    /// Follows the same pattern as IsMsiChecked but routes to OnMstChecked, so turning it true
	    /// after IsMsiChecked replaces the MSI caption with the MST one.
	    /// </summary>
	    public static readonly DependencyProperty IsMstCheckedProperty = DependencyProperty.Register("IsMstChecked",
                                                                                                     typeof (bool),
                                                                                                     typeof (
                                                                                                         BuildPackageComboBox
                                                                                                         ),
                                                                                                     new PropertyMetadata
                                                                                                         (false,
                                                                                                          OnMstChecked));

	    public bool IsMstChecked
	    {
	        get { return (bool) GetValue(IsMstCheckedProperty); }
	        set { SetValue(IsMstCheckedProperty, value); }
	    }

	    /// <summary>
	    /// Maps to the App-V 4.6 caption through OnAppvChecked.
	    /// </summary>
	    public static readonly DependencyProperty IsAppvCheckedProperty = DependencyProperty.Register("IsAppvChecked",
                                                                                                     typeof (bool),
                                                                                                     typeof (
                                                                                                         BuildPackageComboBox
                                                                                                         ),
                                                                                                     new PropertyMetadata
                                                                                                         (false,
                                                                                                          OnAppvChecked));

	    public bool IsAppvChecked
	    {
	        get { return (bool) GetValue(IsAppvCheckedProperty); }
	        set { SetValue(IsAppvCheckedProperty, value); }
	    }

        /// <summary>
        /// Registered with UIPropertyMetadata rather than the PropertyMetadata its siblings use,
        /// but the default and callback work the same way: false and OnAppv5Checked.
        /// </summary>
        public static readonly DependencyProperty IsAppv5CheckedProperty = DependencyProperty.Register("IsAppv5Checked",
                                                                                                     typeof(bool),
                                                                                                     typeof(BuildPackageComboBox),
                                                                                                     new UIPropertyMetadata(false,
                                                                                                          OnAppv5Checked));

        public bool IsAppv5Checked
        {
            get { return (bool)GetValue(IsAppv5CheckedProperty); }
            set { SetValue(IsAppv5CheckedProperty, value); }
        }

        /// <summary>
        /// Static callback shared by all instances; it casts d back to the control whose property
        /// changed and updates only that instance.
        /// </summary>
        private static void OnAppv5Checked(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var buildPackage = d as BuildPackageComboBox;

            // Returns without touching anything if the changed object isn't a
            // BuildPackageComboBox.
            if (buildPackage == null)
                return;

            // A change to false is ignored, so unchecking leaves the previous caption in place
            // rather than clearing it. For example, when this flag goes from false to true, the
            // caption becomes the text of Messages.GetText("Build_App-V") followed by " 5.0".
            if ((bool)e.NewValue)
                buildPackage.ButtonText = Messages.GetText("Build_App-V") + " 5.0";
        }

        /// <summary>
        /// Mirrors OnAppv5Checked but appends the 4.6 suffix to the same Build_App-V text, so the
        /// two App-V captions differ only by that suffix.
        /// </summary>
        private static void OnAppvChecked(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var buildPackage = d as BuildPackageComboBox;

            if (buildPackage == null)
                return;

            // Only the false-to-true transition sets the caption; a true-to-false change leaves
            // ButtonText unchanged.
            if ((bool) e.NewValue)
                buildPackage.ButtonText = Messages.GetText("Build_App-V") + " 4.6";
        }

        /// <summary>
        /// Sets the caption from the Build_MST text alone, with no version suffix.
        /// </summary>
        private static void OnMstChecked(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var buildPackage = d as BuildPackageComboBox;

            if (buildPackage == null)
                return;

            if ((bool)e.NewValue)
                buildPackage.ButtonText = Messages.GetText("Build_MST");
        }

        /// <summary>
        /// Sets the caption from the Build_MSI text when IsMsiChecked turns true; because every
        /// flag defaults to false, a fresh control has no caption until some flag is set.
        /// </summary>
        private static void OnMsiChecked(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var buildPackage = d as BuildPackageComboBox;

            if (buildPackage == null)
                return;

            if ((bool) e.NewValue)
                buildPackage.ButtonText = Messages.GetText("Build_MSI");
        }

        /// <summary>
        /// Defaults to null; the control stores the command but never executes it in this code.
        /// </summary>
        public static readonly DependencyProperty ClickCommandProperty = DependencyProperty.Register("ClickCommand",
                                                                                                     typeof (ICommand),
                                                                                                     typeof (
                                                                                                         BuildPackageComboBox
                                                                                                         ),
                                                                                                     new PropertyMetadata
                                                                                                         (null));

        public ICommand ClickCommand
        {
            get { return (ICommand) GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }

        /// <summary>
        /// Stored and returned as-is, so any object, including null, is accepted.
        /// </summary>
        public static readonly DependencyProperty ClickCommandParameterProperty =
            DependencyProperty.Register("ClickCommandParameter", typeof (object), typeof (BuildPackageComboBox),
                                        new PropertyMetadata(null));

        public object ClickCommandParameter
        {
            get { return GetValue(ClickCommandParameterProperty); }
            set { SetValue(ClickCommandParameterProperty, value); }
        }

		/// <summary>
		/// Registered without metadata, so its default is null; it can also be set directly, but a
		/// direct value is overwritten the next time any package flag turns true.
		/// </summary>
		public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register("ButtonText", typeof(string), typeof(BuildPackageComboBox));
		public string ButtonText
		{
			get { return (string)GetValue(ButtonTextProperty); }
			set { SetValue(ButtonTextProperty, value); }
		}
	}
}
