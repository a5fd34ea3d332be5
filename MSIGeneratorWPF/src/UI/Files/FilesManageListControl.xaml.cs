/*
 * Focuses the right-clicked tree or list item, then builds a new context menu on every opening
 * from the CreateMSIWrapper in DataContext, so its items reflect the current state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MSIGeneratorWPF.BAL.Wrappers;

// ReSharper disable once CheckNamespace
namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	///     Interaction logic for FilesManageListControl.xaml
	/// </summary>
	public partial class FilesManageListControl
	{
		#region Constructor
		public FilesManageListControl()
		{
			InitializeComponent();
		}
		#endregion

		#region Private methods
		private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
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
                var wrapper = (CreateMSIWrapper) DataContext;

				// Marking the event handled stops the element's default menu, and the new menu is
				// then opened by hand.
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
