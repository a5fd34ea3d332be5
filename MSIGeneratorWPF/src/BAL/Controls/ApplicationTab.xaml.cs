/*
 * Defines the application tab's user control, whose only added state is a bindable MainTabControl
 * property that lets a TabControl be handed to it from outside.
 */
using System.Windows;
using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// Interaction logic for ApplicationTab.xaml
    /// </summary>
    public partial class ApplicationTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Defaults to null, so the getter returns null until a TabControl is set or bound.
        /// </summary>
        public static readonly DependencyProperty MainTabControlProperty = DependencyProperty.Register("MainTabControl", typeof(TabControl), typeof(ApplicationTab), new PropertyMetadata(null));
        public ApplicationTab()
        {
            InitializeComponent();
        }

        public TabControl MainTabControl
        {
            get { return (TabControl)GetValue(MainTabControlProperty); }
            set { SetValue(MainTabControlProperty, value); }
        }
    }
}
