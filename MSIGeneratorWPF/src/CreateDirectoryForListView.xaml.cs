/*
 * Code-behind of the dialog that asks for a new folder's name: it binds to the wrapper it gets
 * from Pools, and it reports the button the user pressed through the wrapper's static Result,
 * which is set just before the window closes.
 */
using System.Windows;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// The dialog of <see cref="CreateDirectoryForListViewWrapper"/>: the folder to create the new
    /// folder in, and its name.
    /// </summary>
    public partial class CreateDirectoryForListView : Window
    {
        public CreateDirectoryForListView()
        {
            InitializeComponent();
            DataContext = Pools.GetWrapper(FormName.CreateDirectoryForListView);
            // Selecting all of the text once the window is loaded lets the user's typing replace
            // the whole proposed name.
            Loaded += (sender, e) =>
            {
                tbInput.Focus();
                tbInput.SelectAll();
            };
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            CreateDirectoryForListViewWrapper.Result = MessageBoxResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CreateDirectoryForListViewWrapper.Result = MessageBoxResult.Cancel;
            Close();
        }
    }
}
