/*
 * Code-behind for a files view that focuses an item on right-click and, every time a menu opens,
 * replaces the element's own context menu with a new one filled by the CreateMSIWrapper in
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MSIGeneratorWPF.BAL.Wrappers;

// ReSharper disable once CheckNamespace
namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	///     Interaction logic for FilesManageControl.xaml
	/// </summary>
	public partial class FilesManageControl
	{
		#region Constructor
		public FilesManageControl()
		{
			InitializeComponent();
		}
		#endregion

		#region Private methods
		private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Focusing in the preview right-click makes the clicked tree or list item the focused
			// one before the menu is built.
			var treeViewItem = sender as TreeViewItem;
			if (treeViewItem != null)
			{
				treeViewItem.Focus();
				return;
			}

			var item = sender as ListViewItem;
			if (item != null)
			{
				item.Focus();
			}
		}

		private void Item_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
		{
			var senderItem = contextMenuEventArgs.Source as FrameworkElement;
			if (senderItem != null)
			{
                // The direct cast throws if DataContext is any type other than CreateMSIWrapper.
                var wrapper = (CreateMSIWrapper) DataContext;

				contextMenuEventArgs.Handled = true;
				var menu = new ContextMenu();
				wrapper.DynamicContextMenuWrapper.GetMenuItems(menu);

				senderItem.ContextMenu = menu;
				senderItem.ContextMenu.IsOpen = true;
			}
		}
		#endregion
	}
}
