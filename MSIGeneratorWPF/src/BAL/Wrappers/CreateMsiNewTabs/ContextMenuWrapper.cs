using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The context menu of the editor's trees and lists and of its "Always exclude" button. The
    /// views show <see cref="Menu"/>; <see cref="Refresh"/> builds its items again from the
    /// editor's state (selection, focused tree, view, pressed button), which the editor does
    /// whenever that state changes.
    /// </summary>
    public class ContextMenuWrapper : BasicWrapper
    {
        private readonly DynamicContextMenuWrapper menuItemsBuilder;

        /// <summary>
        /// The menu of the editor; it is built by the editor's <see cref="DynamicContextMenuWrapper"/>.
        /// </summary>
        public ContextMenuWrapper(CreateMSIWrapper_v3_0 wrapper)
        {
            var editor = wrapper as CreateMSIWrapper;
            menuItemsBuilder = editor == null ? null : editor.DynamicContextMenuWrapper;
            Menu = new ContextMenu();
        }

        public ContextMenu Menu { get; private set; }

        /// <summary>
        /// Builds the menu again, as a new menu: one already open (the "Always exclude" button's,
        /// built while the button is pressed) keeps its items.
        /// </summary>
        public void Refresh()
        {
            if (menuItemsBuilder != null)
            {
                var menu = new ContextMenu();
                menuItemsBuilder.GetMenuItems(menu);
                Menu = menu;
                OnPropertyChanged("Menu");
            }
        }
    }
}
