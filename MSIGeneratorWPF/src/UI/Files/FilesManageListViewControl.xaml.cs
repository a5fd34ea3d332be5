/*
 * Focuses a right-clicked item and swaps in a context menu rebuilt on each opening from the
 * CreateMSIWrapper held in DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MSIGeneratorWPF.BAL.Wrappers;

// ReSharper disable once CheckNamespace
namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	///     Control for the Files, Registry, etc tab which uses ListView to represent files based on the type
	/// </summary>
	public partial class FilesManageListViewControl
	{
		#region Constructor

		public FilesManageListViewControl()
		{
			InitializeComponent();
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Tree items are checked first and return early; a list item is focused only when the
		/// sender is not a tree item.
		/// </summary>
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
                // DataContext must be a CreateMSIWrapper, since the cast throws for other types;
                // the menu is filled by its DynamicContextMenuWrapper.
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
