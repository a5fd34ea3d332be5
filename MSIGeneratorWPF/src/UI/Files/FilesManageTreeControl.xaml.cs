using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MSIGeneratorWPF.BAL.Wrappers;

// ReSharper disable once CheckNamespace
namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	///     Interaction logic for FilesManageTreeControl.xaml
	/// </summary>
	public partial class FilesManageTreeControl
	{
		#region Constructor

		public FilesManageTreeControl()
		{
			InitializeComponent();
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Right-button down moves focus to the node under the cursor, so the menu that opens next
		/// targets that node rather than the previous selection.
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

		/// <summary>
		/// The view shows when its radio button is checked; its included tree then takes the focus,
		/// so the editor's focus flags (and with them its context menu) follow the view.
		/// </summary>
		private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var wrapper = DataContext as CreateMSIWrapper;
			if (wrapper != null && IsVisible)
			{
				wrapper.GetFocusTreeViewInCheckedButtonCommand.Execute(tvInclFiles);
			}
		}

		private void Item_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
		{
			// A non-FrameworkElement source gets no custom menu.
			var senderItem = contextMenuEventArgs.Source as FrameworkElement;
			if (senderItem != null)
			{
                // DataContext must be a CreateMSIWrapper; the cast throws for any other type.
                var wrapper = (CreateMSIWrapper) DataContext;

				contextMenuEventArgs.Handled = true;
				var menu = new ContextMenu();
				// FindResource throws if either style key cannot be resolved from this control or
				// its ancestors or the application resources, so both keys must stay defined.
				menu.Style = (Style) FindResource("CommonContextMenuStyle");
				menu.ItemContainerStyle = (Style) FindResource("CommonMenuItemStyle");
				// Styles are set before the items are added, so each generated container picks up
				// CommonMenuItemStyle.
				wrapper.DynamicContextMenuWrapper.GetMenuItems(menu);

				senderItem.ContextMenu = menu;
				senderItem.ContextMenu.IsOpen = true;
			}
		}
		#endregion
	}
}
