/*
 * Filters the include and exclude list views of the package editor, switches between the Files and
 * Registry tabs, moves keyboard focus, and guards navigation away from the current package.
 * ListViewFiltering reads the column headers of whichever tab the pooled wrapper reports as
 * current. It builds a predicate for each list view, so the views stay filtered until the headers
 * change and the method is run again. SelectionTab and KeyDown both depend on CurrentTab to pick
 * the right headers, items and focus target. Closing, HomeScreen, CaptureNewPackage and
 * OpenPackage all call AskAndSave first and stop when it returns false, leaving the current
 * package open.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
	#region Usings

	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using Microsoft.Win32;
	using Forms = System.Windows.Forms;
	using BusinessLayer.Configurations;
	using BusinessLayer.DiffModel;
	using MSIGeneratorWPF.Utils;
    using BusinessLayer;
    using BusinessLayer.TreeProcessing.ImportExport;
    using BusinessLayer.Common.Messaging;
	using BusinessLayer.Common.Configurations;
    #endregion
		
	public partial class CreateMSIWrapper_v3_0 : BasicWrapper
	{
		#region CreateNewPackageSettings

        /// <summary>
        /// Rebuilds the Filter predicate of the include list view, the exclude list view, or both,
        /// for the tab the pooled CreateMSI_v3_0 wrapper reports as current. Each predicate
        /// captures header values as they are at call time, so header edits have no effect until
        /// this runs again. KeyDown calls it with both flags set.
        /// </summary>
        private void ListViewFiltering(bool incl = true, bool excl = true)
        {
            /// Get Wrappers
			CreateMSIWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
            // The tab is read from the pooled wrapper, not from this instance, so nothing is
            // filtered when no wrapper is registered.
            if (wrapper == null) return;

		    /// 
			/// File & Directories Tab
			/// 
			if (wrapper.CurrentTab == CreateMsiTabs.File)
			{
				if (this.Headers == null) return;

				/// 
				/// Incl
				/// 
				if (incl)
				{
					//state handling incl
					List<string> stateIncl = new List<string>();
					// Maps the state checkboxes onto diff states: "Modified" admits both Appended
					// and Changed, "Created" admits Added, and "Deleted" admits Removed. If every
					// box is unchecked the list stays empty and the predicate hides every item.
					foreach (var item in this.Headers[HeaderType.State].Filters)
					{
						if (item.IsChecked && item.Name.Equals("Modified"))
						{
							stateIncl.Add(State.Appended.ToString());
							stateIncl.Add(State.Changed.ToString());
						}
						if (item.IsChecked && item.Name.Equals("Created")) stateIncl.Add(State.Added.ToString());
						if (item.IsChecked && item.Name.Equals("Deleted")) stateIncl.Add(State.Removed.ToString());
					}
					//columns filtering
					string dirColumnIncl = this.Headers[HeaderType.Directory].TextFilter;
					string fileColumnIncl = this.Headers[HeaderType.File].TextFilter;
					// Only checked extension names are allowed, so an item whose extension has no
					// checked entry is hidden.
					List<string> extensionColumnIncl = this.Headers[HeaderType.Extension].Filters.Where(extens => extens.IsChecked).Select(extens => extens.Name).ToList();
					int sizeColumnIncl = -1;
					bool operationIncl = false;
					// Input that is empty or not an integer throws here, and the catch turns that
					// into -1, which switches the size filter off. An input of "-1" also switches
					// it off.
					try
					{
						operationIncl = this.Headers[HeaderType.Size].LessOrMoreIncl.Equals("<");
						sizeColumnIncl = int.Parse(this.Headers[HeaderType.Size].TextFilter);
					}
					catch
					{
						sizeColumnIncl = -1;
					}

					//adding filter triggers ...
					this.Headers[HeaderType.State].IsFilteredIncl = this.Headers[HeaderType.State].Filters.Any(el => !el.IsChecked);
					this.Headers[HeaderType.Directory]. IsFilteredIncl = !string.IsNullOrEmpty(dirColumnIncl);
					this.Headers[HeaderType.File]. IsFilteredIncl = !string.IsNullOrEmpty(fileColumnIncl);
					this.Headers[HeaderType.Extension]. IsFilteredIncl = this.Headers[HeaderType.Extension].Filters.Any(el => !el.IsChecked);
					this.Headers[HeaderType.Size]. IsFilteredIncl = !(sizeColumnIncl == -1);

					//filtering
					LvInclFileView.Filter = delegate(object o)
					{
						//filtering
						TreeViewItemShortNew el = (TreeViewItemShortNew)o;
						// An item already marked invisible for the include side is rejected before
						// any column test runs.
						if (!el.IsVisibleIncl) return false;
						// Directory and file name tests are case-insensitive substring matches, so
						// a filter of "bin" matches "C:\App\BIN\x64".
						if (!string.IsNullOrEmpty(dirColumnIncl) && (el.ParentFullPath.IndexOf(dirColumnIncl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!string.IsNullOrEmpty(fileColumnIncl) && (el.Name.IndexOf(fileColumnIncl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!extensionColumnIncl.Contains(el.FileExtension)) return false;
						if (!stateIncl.Contains(el.State.ToString())) return false;
						if (sizeColumnIncl != -1)
						{
							// "<" keeps sizes up to and including the limit, and any other
							// operator keeps sizes from the limit upward. For example, with a
							// limit of 100 and "<", a file of 150 is hidden and a file of 100 is
							// kept.
							if (operationIncl)
							{
								if (el.FileSize > sizeColumnIncl) return false;
							}
							else
							{
								if (el.FileSize < sizeColumnIncl) return false;
							}
						}

						return true;
					};
					// Refresh makes the view run the new predicate against every item right away.
					LvInclFileView.Refresh();
				}

				/// 
				/// Excl
				/// 
				if (excl)
				{
					//state handling excl
					List<string> stateExcl = new List<string>();
					// The exclude side repeats the include logic, but it reads the Excl filter
					// lists, the Excl text fields and IsVisibleExcl.
					foreach (var item in this.Headers[HeaderType.State].FiltersExcl)
					{
						if (item.IsChecked && item.Name.Equals("Modified"))
						{
							stateExcl.Add(State.Appended.ToString());
							stateExcl.Add(State.Changed.ToString());
						}
						if (item.IsChecked && item.Name.Equals("Created")) stateExcl.Add(State.Added.ToString());
						if (item.IsChecked && item.Name.Equals("Deleted")) stateExcl.Add(State.Removed.ToString());
					}
					//columns filtering
					string dirColumnExcl = this.Headers[HeaderType.Directory].TextFilterExcl;
					string fileColumnExcl = this.Headers[HeaderType.File].TextFilterExcl;
					List<string> extensionColumnExcl = this.Headers[HeaderType.Extension].FiltersExcl.Where(extens => extens.IsChecked).Select(extens => extens.Name).ToList();
					int sizeColumnExcl = -1;
					bool operationExcl = false;
					try
					{
						operationExcl = this.Headers[HeaderType.Size].LessOrMoreExcl.Equals("<");
						sizeColumnExcl = int.Parse(this.Headers[HeaderType.Size].TextFilterExcl);
					}
					catch
					{
						sizeColumnExcl = -1;
					}

					//adding filter triggers ...
					this.Headers[HeaderType.State].IsFilteredExcl = this.Headers[HeaderType.State].FiltersExcl.Any(el => !el.IsChecked);
					this.Headers[HeaderType.Directory]. IsFilteredExcl = !string.IsNullOrEmpty(dirColumnExcl);
					this.Headers[HeaderType.File]. IsFilteredExcl = !string.IsNullOrEmpty(fileColumnExcl);
					this.Headers[HeaderType.Extension]. IsFilteredExcl = this.Headers[HeaderType.Extension].FiltersExcl.Any(el => !el.IsChecked);
					this.Headers[HeaderType.Size]. IsFilteredExcl = !(sizeColumnExcl == -1);

					//filtering
					LvExclFileView.Filter = delegate(object o)
					{
						//filtering
						TreeViewItemShortNew el = (TreeViewItemShortNew)o;
						if (!el.IsVisibleExcl) return false;
						if (!string.IsNullOrEmpty(dirColumnExcl) && (el.ParentFullPath.IndexOf(dirColumnExcl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!string.IsNullOrEmpty(fileColumnExcl) && (el.Name.IndexOf(fileColumnExcl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!extensionColumnExcl.Contains(el.FileExtension)) return false;
						if (!stateExcl.Contains(el.State.ToString())) return false;
						if (sizeColumnExcl != -1)
						{
							if (operationExcl)
							{
								if (el.FileSize > sizeColumnExcl) return false;
							}
							else
							{
								if (el.FileSize < sizeColumnExcl) return false;
							}
						}

						return true;
					};
					LvExclFileView.Refresh();
				}
			}

		    /// 
			/// Registry Tab
			/// 
			if (wrapper.CurrentTab == CreateMsiTabs.Registry)
			{
				// The Registry tab has its own header set, and filtering stops silently while that
				// set is null.
				if (this.HeadersRegistry == null) return;

				/// 
				/// Incl
				/// 
				if (incl)
				{
					//state handling incl
					List<string> stateIncl = new List<string>();
					foreach (var item in this.HeadersRegistry[HeaderType.State].Filters)
					{
						if (item.IsChecked && item.Name.Equals("Modified"))
						{
							stateIncl.Add(State.Appended.ToString());
							stateIncl.Add(State.Changed.ToString());
						}
						if (item.IsChecked && item.Name.Equals("Created")) stateIncl.Add(State.Added.ToString());
						if (item.IsChecked && item.Name.Equals("Deleted")) stateIncl.Add(State.Removed.ToString());
					}
					//columns filtering
					string keyColumnIncl = HeadersRegistry[HeaderType.Key].TextFilter;
					string nameColumnIncl = HeadersRegistry[HeaderType.Name].TextFilter;
					// Registry types are compared through RegType.ToString(), so the checkbox
					// names must match the enum member names exactly.
					List<string> typeColumnIncl = HeadersRegistry[HeaderType.Type].Filters.Where(type => type.IsChecked).Select(type => type.Name).ToList();
					string valueColumnIncl = HeadersRegistry[HeaderType.Value].TextFilter;
					string oldValueColumnIncl = HeadersRegistry[HeaderType.OldValue].TextFilter;

					//adding filter triggers ...
					HeadersRegistry[HeaderType.State].IsFilteredIncl = this.HeadersRegistry[HeaderType.State].Filters.Any(el => !el.IsChecked);
					HeadersRegistry[HeaderType.Key]. IsFilteredIncl = !string.IsNullOrEmpty(keyColumnIncl);
					HeadersRegistry[HeaderType.Name]. IsFilteredIncl = !string.IsNullOrEmpty(nameColumnIncl);
					HeadersRegistry[HeaderType.Type]. IsFilteredIncl = this.HeadersRegistry[HeaderType.Type].Filters.Any(el => !el.IsChecked);
					HeadersRegistry[HeaderType.Value]. IsFilteredIncl = !string.IsNullOrEmpty(valueColumnIncl);
					HeadersRegistry[HeaderType.OldValue]. IsFilteredIncl = !string.IsNullOrEmpty(oldValueColumnIncl);
					
					//filtering
					LvInclRegistryView.Filter = delegate(object o)
					{
						//filtering
						TreeViewItemShortNew el = (TreeViewItemShortNew)o;
						if (!el.IsVisibleIncl) return false;
						if (!string.IsNullOrEmpty(keyColumnIncl) && (el.Key.IndexOf(keyColumnIncl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!string.IsNullOrEmpty(nameColumnIncl) && (el.Name.IndexOf(nameColumnIncl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!typeColumnIncl.Contains(el.RegType.ToString())) return false;
						if (!stateIncl.Contains(el.State.ToString())) return false;
						// Value and old-value filters are case-insensitive substring tests on the
						// registry value strings, like the key and name filters.
						if (!string.IsNullOrEmpty(valueColumnIncl) && (el.RegValue.IndexOf(valueColumnIncl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!string.IsNullOrEmpty(oldValueColumnIncl) && (el.RegOldValue.IndexOf(oldValueColumnIncl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
					
						return true;
					};
					LvInclRegistryView.Refresh();
				}

				/// 
				/// Excl
				/// 
				if (excl)
				{
					//state handling excl
					List<string> stateExcl = new List<string>();
					foreach (var item in this.HeadersRegistry[HeaderType.State].FiltersExcl)
					{
						if (item.IsChecked && item.Name.Equals("Modified"))
						{
							stateExcl.Add(State.Appended.ToString());
							stateExcl.Add(State.Changed.ToString());
						}
						if (item.IsChecked && item.Name.Equals("Created")) stateExcl.Add(State.Added.ToString());
						if (item.IsChecked && item.Name.Equals("Deleted")) stateExcl.Add(State.Removed.ToString());
					}
					//columns filtering
					string keyColumnExcl = HeadersRegistry[HeaderType.Key].TextFilterExcl;
					string nameColumnExcl = HeadersRegistry[HeaderType.Name].TextFilterExcl;
					List<string> typeColumnExcl = HeadersRegistry[HeaderType.Type].FiltersExcl.Where(type => type.IsChecked).Select(type => type.Name).ToList();
					string valueColumnExcl = HeadersRegistry[HeaderType.Value].TextFilterExcl;
					string oldValueColumnExcl = HeadersRegistry[HeaderType.OldValue].TextFilterExcl;

					//adding filter triggers ...
					HeadersRegistry[HeaderType.State].IsFilteredExcl = this.HeadersRegistry[HeaderType.State].FiltersExcl.Any(el => !el.IsChecked);
					HeadersRegistry[HeaderType.Key]. IsFilteredExcl = !string.IsNullOrEmpty(keyColumnExcl);
					HeadersRegistry[HeaderType.Name]. IsFilteredExcl = !string.IsNullOrEmpty(nameColumnExcl);
					HeadersRegistry[HeaderType.Type]. IsFilteredExcl = this.HeadersRegistry[HeaderType.Type].FiltersExcl.Any(el => !el.IsChecked);
					HeadersRegistry[HeaderType.Value]. IsFilteredExcl = !string.IsNullOrEmpty(valueColumnExcl);
					HeadersRegistry[HeaderType.OldValue]. IsFilteredExcl = !string.IsNullOrEmpty(oldValueColumnExcl);
					
					//filtering
					LvExclRegistryView.Filter = delegate(object o)
					{
						//filtering
						TreeViewItemShortNew el = (TreeViewItemShortNew)o;
						if (!el.IsVisibleExcl) return false;
						if (!string.IsNullOrEmpty(keyColumnExcl) && (el.Key.IndexOf(keyColumnExcl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!string.IsNullOrEmpty(nameColumnExcl) && (el.Name.IndexOf(nameColumnExcl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!typeColumnExcl.Contains(el.RegType.ToString())) return false;
						if (!stateExcl.Contains(el.State.ToString())) return false;
						if (!string.IsNullOrEmpty(valueColumnExcl) && (el.RegValue.IndexOf(valueColumnExcl, StringComparison.OrdinalIgnoreCase) == -1)) return false;
						if (!string.IsNullOrEmpty(oldValueColumnExcl) && (el.RegOldValue.IndexOf(oldValueColumnExcl, StringComparison.OrdinalIgnoreCase) == -1)) return false;

						return true;
					};
					LvExclRegistryView.Refresh();
				}				
			}
		}

        /// <summary>
        /// Returns the first entry in the tab's item collection whose diff node is included. It
        /// returns null when no entry is included, when the collection is null, or for any other
        /// tab.
        /// </summary>
        private TreeViewItemShortNew SelectFirstItem(CreateMsiTabs currTab)
        {
			if (currTab == CreateMsiTabs.File && this.TvItemsLocalDrives != null)
				return this.TvItemsLocalDrives.FirstOrDefault(el => el.DiffFileNode.IsIncluded);
			if (currTab == CreateMsiTabs.Registry && this.TvItemsRegistry != null)
				return this.TvItemsRegistry.FirstOrDefault(el => el.DiffFileNode.IsIncluded);

			return null;
        }

		/// <summary>
		/// Triggered by TabSelectionChanged
		/// </summary>
		/// <param name="args"></param>
        private void SelectionTab(object args)
        {
            // Selection-changed notifications can carry something other than a TabItem, and those
            // are ignored.
            TabItem tab = args as TabItem;
            if (tab == null) return;

            /// Verify if the current tab is different than the last one (avoid the propagation)
            object header = tab.Header as object;
            // The string comparison with the stored header is true only when the header is a
            // string with the same text. A repeat notification for the same tab then returns
            // before the selection and bindings are touched.
            if (!string.IsNullOrEmpty(this.lastTabItemHeader) &&
                this.lastTabItemHeader.Equals(header)) return;

            /// Remmember the current tab header next time
            this.lastTabItemHeader = header.ToString();

			/// 
			/// Files
			/// 
			if (header.Equals("Files"))
			{
				// CurrentTab must be set before SelectFirstItem runs, because that method picks
				// its source collection from the tab.
				this.CurrentTab = CreateMsiTabs.File;
				if (this.SelectedItem != null)
				{
					// Drive (directory) nodes are top-level entries, and registry key and value
					// nodes cannot stay selected on the Files tab, so the selection falls back to
					// the first included file item.
					if (this.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory || 
						this.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey ||
						this.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegValue)
					{
						this.SelectedItem = null;
					}
				}
				if (this.SelectedItem == null)
				{
					this.SelectedItem = this.SelectFirstItem(this.CurrentTab);
				}
			}

			/// 
			/// Registry
			/// 
			if (header.Equals("Registry"))
			{
				this.CurrentTab = CreateMsiTabs.Registry;
				if (this.SelectedItem != null)
				{
					// On the Registry tab, a selected directory or file node cannot stay selected,
					// so it is cleared and replaced by the first included registry item.
					if (this.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory || 
                        this.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.File)
					{
						this.SelectedItem = null;
					}
				}
				if (this.SelectedItem == null)
				{
					this.SelectedItem = this.SelectFirstItem(this.CurrentTab);
				}
			}
			
			/// 
			/// Items
			///
			OnPropertyChanged("IsCheckCreatedIncl");
            OnPropertyChanged("IsCheckUpdatedIncl");
            OnPropertyChanged("IsCheckDeletedIncl");
			OnPropertyChanged("IsCheckCreatedExcl");
            OnPropertyChanged("IsCheckUpdatedExcl");
            OnPropertyChanged("IsCheckDeletedExcl");
        }

        /// <summary>
        /// Walks down from the root to the item and returns the deepest TreeViewItem container on
        /// that path that is enabled. It returns null when any container on the path has not been
        /// generated yet.
        /// </summary>
        public TreeViewItem GetNearestEnabledContainerFromItem(TreeView tree, TreeViewItemShortNew item)
        {
            //the item is the root...
            if (item == null) return null;
            // A root item's container comes from the tree's own generator. Deeper items are looked
            // up in their parent container's generator.
            if (item.Parent == null) return tree.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

            // Find the parent node container
            var parentContainer = GetNearestEnabledContainerFromItem(tree, item.Parent);
            if (parentContainer == null) return null;

            // The nearest container is an ancestor higher up, not the direct parent
            var parentItem = parentContainer.Header as TreeViewItemShortNew;
            // If the container found for the parent does not hold the item as a direct child, some
            // ancestor was disabled and returned instead. That same ancestor is passed upward. For
            // example, with A enabled, its child B disabled and B's child C, the call for C gets
            // A's container and returns it.
            if (parentItem != null && !parentItem.Children.Contains(item)) return parentContainer;

            //found the parent
            var found = parentContainer.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

            if (found == null) return null;
            // A disabled item gives way to its parent's container, so focus lands on the nearest
            // enabled ancestor.
            if (!found.IsEnabled) return parentContainer;

            return found;
        }

        
		private void GetFocusTreeViewInCheckedButton(object args)
        {
			// Get the tree view, set the focus
			TreeView tree = args as TreeView;
			if (tree != null)
			{
				// Sends keyboard focus to the tree that was passed as the command parameter.
				tree.Focus();
			}
        }

        private void KeyDown(object args)
        {
			// Both filters are reapplied before focusing, so the item checks below see the current
			// filtered state.
			ListViewFiltering(true, true);

			// Get the list view, set the focus
			ListView list = args as ListView;
            if (list == null) return;
            list.Focus();

            // Filtering
            TreeViewItemShortNew selectedItem = list.SelectedItem as TreeViewItemShortNew;
            // Focus returns to the selected row when it is not filtered out. If that row's
            // container has not been generated, nothing gets focus.
            if (selectedItem != null && !selectedItem.IsFiltered)
            {
                // Try to focus the item
                ListViewItem found = list.ItemContainerGenerator.ContainerFromItem(selectedItem) as ListViewItem;
                if (found != null)
                {
                    found.Focus();
                    return;
                }
            }
            else
            {
                // Try to focus the first item
                TreeViewItemShortNew firstFileItem = list.Items.Count > 0 ? list.Items[0] as TreeViewItemShortNew : null;
                // Otherwise the first row in the view gets focus. The File and Registry branches
                // do the same thing, and on any other tab nothing gets focus.
                if (this.CurrentTab == CreateMsiTabs.File && firstFileItem != null)
                {
					ListViewItem first = list.ItemContainerGenerator.ContainerFromItem(firstFileItem) as ListViewItem;
					if (first != null)
					{
						first.Focus();
					}
                }
                if (this.CurrentTab == CreateMsiTabs.Registry && firstFileItem != null)
                {
					ListViewItem first = list.ItemContainerGenerator.ContainerFromItem(firstFileItem) as ListViewItem;
					if (first != null)
					{
						first.Focus();
					}
                }						
            }
        } 

        /// <summary>
        /// Show and Hide LookUp tree
        /// </summary>
        /// <param name="args"></param>
        private void ShowHideLookUp(object args)
        {
            // Flips the lookup tree between visible and hidden. Bindings are expected to react to
            // the ShowLookup property.
            this.ShowLookup = !this.ShowLookup;
        }

		/// <summary>
		/// Closing the form
		/// </summary>
		/// <param name="args"></param>
		public void Closing(CancelEventArgs args)
		{
			// Cancelling the save prompt, or a save that fails, cancels the window close. Only
			// after a successful prompt does Pools.Close run.
			if (!AskAndSave())
			{
				args.Cancel = true;
				return;
			}
			Pools.Close();
		}

		/// <summary>
		/// Close the form command
		/// </summary>
		/// <param name="args"></param>
		private void CloseForm(object args)
		{
			// Closes the window registered in the pool for this form, if there is one.
			Window windowClose = Pools.Forms[FormName.CreateMSI_v3_0];
			if (windowClose != null)
			{
				windowClose.Close();
			}
		}

		/// <summary>
		/// Returns to the mode selection screen. The order matters here: save prompt, then
		/// releasing the diff-file mutex, then showing the new form, then hiding this window. The
		/// window is hidden, not closed.
		/// </summary>
		public void HomeScreen(object args)
        {
            //ask user new package
			if (!AskAndSave()) return;

			//close current session...
			if (GeneralConfiguration.DiffFileMutex != null) GeneralConfiguration.DiffFileMutex.Close();

            // Open Select Mode Form
            Pools.Show(FormName.SelectModeNew_v3_0);

            // Close this form
            Window window = Pools.Forms[FormName.CreateMSI_v3_0];
            // The window is hidden rather than closed, which keeps it available in Pools.Forms.
            window.Hide();
        }

        /// <summary>
        /// Starts a new capture. It prompts to save, checks that the packaging-method wrapper is
        /// pooled, hides this window, releases the diff-file mutex, and then shows the
        /// packaging-method form.
        /// </summary>
        private void CaptureNewPackage(object args)
        {
            //ask user to save the current package
			if (!AskAndSave()) return;

			//Change View
            SelectPackagingMetodWrapper wrapper = Pools.GetWrapper(FormName.SelectPackagingMetod) as SelectPackagingMetodWrapper;
            // This check runs after the save prompt, so the user may already have saved or
            // discarded changes when the method returns here.
            if (wrapper == null) return;

            // Close this form
            Window window = Pools.Forms[FormName.CreateMSI_v3_0];
            window.Hide();

			//close current session...
			if (GeneralConfiguration.DiffFileMutex != null) GeneralConfiguration.DiffFileMutex.Close();

			//show the new one...
            Pools.Show(FormName.SelectPackagingMetod);
        }

		/// <summary>
		/// Returns true when the caller may leave the current package, and false when the user
		/// cancelled or the save did not complete.
		/// </summary>
		private bool AskAndSave()
		{
			// Update the changed property
			if (!DiffFile.IsChanged && this.diffModel != null)
			{
				// A change recorded only in the diff model summary is copied into the DiffFile
				// flag, so either source triggers the prompt.
				DiffFile.IsChanged = this.diffModel.Summary != null && this.diffModel.Summary.IsChanged;
			}
			// With no changes, the method returns true without showing any dialog.
			if (!DiffFile.IsChanged) return true;
			Forms.DialogResult result = Forms.MessageBox.Show(
				Messages.GetText("SAVE_PACKAGE_ASK"),
				Messages.GetText("SAVE_PACKAGE_ASK_TITLE"),
				Forms.MessageBoxButtons.YesNoCancel,
				Forms.MessageBoxIcon.Question);
			if (result == Forms.DialogResult.Cancel) return false;
			if (result == Forms.DialogResult.Yes)
			{
				SavePackage(null);
				// SavePackage reports success through isSaved. If it is false, for example because
				// the user cancelled a save dialog, the caller stays on the current package.
				if (!this.isSaved) return false;
				DiffFile.IsChanged = false;
			    return true;
			}
			//user don't want to save...
		    DiffFile.IsChanged = false;
		    // Choosing No discards the change flag and lets the caller proceed.
		    return true;
		}

		private void OpenPackage(object args)
		{
			if (!AskAndSave()) return;
			// The dialog offers .mgp and .xml project files. It starts in the last diff-file
			// location, or in the snapshot folder when no location is set.
			OpenFileDialog ofd = new OpenFileDialog
			                     	{
										Filter = "Project files|*.mgp; *.xml|All files(*.*)|*.*",
										CheckFileExists = true,
										InitialDirectory = string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? SnapshotConfiguration.SnapShotFolder : GeneralConfiguration.DiffFileLocation
			                     	};
			// ShowDialog returns a nullable bool, so a file is opened only on an explicit true.
			if (ofd.ShowDialog() == true)
			{
				OpenPackageByPath(ofd.FileName);
			}
		}
		#endregion
    }
}
