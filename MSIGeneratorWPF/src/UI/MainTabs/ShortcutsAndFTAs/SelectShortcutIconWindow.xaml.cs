/*
 * Dialog whose DataContext is the shared SelectIcon wrapper from Pools, set after
 * InitializeComponent; it is null when the pooled object is not a SelectIconWrapper.
 */
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for SelectShortcutIconWindow.xaml
    /// </summary>
    public partial class SelectShortcutIconWindow
    {
        public SelectShortcutIconWindow()
        {
            InitializeComponent();

            var wrapper = Pools.GetWrapper(FormName.SelectIcon) as SelectIconWrapper;
            this.DataContext = wrapper;
        }
    }
}
