/*
 * Builds the Create MSI form's state from a saved project file and turns a selected tree node into
 * an exclusion rule. UpdateCreateMsiNewForm clears the log, rebuilds the file and registry column
 * headers, and loads the project with TSerializer. It then probes the file for write access and
 * builds the tree items, the list items, and include/exclude views over them. It starts the
 * registry lookups in the background, recreates the tab wrappers, and calls SetCheckBoxesForFilter
 * to fill the extension and registry-type filters from the list items. AddToExclusionList works
 * from SelectedItem: it selects the named list in the configuration wrapper, fills the exclusion
 * edit form with patterns built from the node, clicks its Add button through UI automation, and
 * then calls Excl.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.Utils;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSIWrapper_v3_0 : BasicWrapper
    {
        #region Logic
        /// <summary>
        /// The argument is the exclusion list's name. Each missing piece (no selection, a
        /// non-string argument, no configuration wrapper, an unknown list, no edit form, no invoke
        /// pattern) ends the method quietly. From the form lookup onward, the edit form has already
        /// been shown when such a return happens.
        /// </summary>
        private void AddToExclusionList(object args)
        {
            if (SelectedItem == null)
            {
                return;
            }

            var selectedExclList = args as string;
            if (selectedExclList == null)
            {
                return;
            }

            var exclListWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (exclListWrapper == null)
            {
                return;
            }

            // The loop does not stop at the first hit. If two lists share a name, the last one
            // becomes SelectedExcList. The string.Equals comparison is ordinal and case-sensitive.
            bool listExists = false;
            foreach (var excList in exclListWrapper.ExcLists)
            {
                if (excList.Name.Equals(selectedExclList))
                {
                    exclListWrapper.SelectedExcList = excList;
                    listExists = true;
                }
            }

            if (!listExists)
            {
                return;
            }

            // The form is fetched from Pools.Forms only after Show, and a cast failure ends the
            // method.
            Pools.Show(FormName.StandardExclusionFileAddEdit);
            var standAloneForm = Pools.Forms[FormName.StandardExclusionFileAddEdit] as StandardExclusionFileEdit;

            if (standAloneForm == null)
            {
                return;
            }

            // In WPF, making the main Create MSI window the owner keeps the edit form above it.
            // When that window is not open, no owner is set.
            var dw = Pools.Forms[FormName.CreateMSI_v3_0] as CreateMSI_v3_0;
            if (dw != null)
            {
                standAloneForm.Owner = dw;
            }

            int tabIndex = -1;

            // The tab follows the node kind: the form's tabs are in ResourceType order, and the
            // tab's index is the kind of the rule it adds. Any other kind stops here before the
            // form is filled.
            switch (SelectedItem.DiffFileNode.ItemType)
            {
                case TNode.NodeType.DriveLetter:
                case TNode.NodeType.Directory:
                    tabIndex = (int)ResourceType.Directory;
                    break;
                case TNode.NodeType.File:
                    tabIndex = (int)ResourceType.File;
                    break;
                case TNode.NodeType.RegKey:
                    tabIndex = (int)ResourceType.Registry;
                    break;
            }

            if (tabIndex == -1)
            {
                return;
            }

            // Registry keys and directories put the parent path in the location and their own name
            // in the name; an empty name becomes ".*". Files and drive letters put the full path
            // in the location and leave the name empty.
            var locationText = string.Empty;
            var nameText = string.Empty;
            switch (SelectedItem.DiffFileNode.ItemType)
            {
                case TNode.NodeType.RegKey:
                case TNode.NodeType.Directory:
                    locationText = SelectedItem.ParentFullPath;
                    nameText = string.IsNullOrEmpty(SelectedItem.Name) ? ".*" : SelectedItem.Name;
                    break;
                case TNode.NodeType.File:
                case TNode.NodeType.DriveLetter:
                    locationText = SelectedItem.DiffFileNode.FullPath;
                    nameText = string.Empty;
                    break;
            }

            standAloneForm.tab.SelectedIndex = tabIndex;

            // Pattern characters are escaped and an anchor is added because the exclusion form takes
            // patterns, so a path like C:\Temp becomes ^C:\\Temp. Only the name is anchored at
            // both ends, so a location matches anything below it as well.
            var locationValueText = string.IsNullOrEmpty(locationText.Trim()) ? string.Empty : "^" + Regex.Escape(locationText.Trim());
            // The name is escaped only when the node has a name. When the name is empty, the ".*"
            // from above stays a wildcard and becomes "^.*$". A directory named "Logs" gives
            // "^Logs$". For a file at C:\Temp\a.txt, Regex.Escape gives the location
            // "^C:\\Temp\\a\.txt" and the name stays empty.
            var nameValueText = string.IsNullOrEmpty(nameText.Trim()) ? string.Empty : "^" + (string.IsNullOrEmpty(SelectedItem.Name) ? nameText.Trim() : Regex.Escape(nameText.Trim())) + "$";

            standAloneForm.tbSetLocation.Text = locationValueText;
            standAloneForm.tbSetName.Text = nameValueText;
            
            // Invoking the button's automation peer raises its Click as if the user pressed it.
            // The rule is therefore added by the edit form's own handler from the fields set just
            // above, so those fields must be filled first.
            var peer = new ButtonAutomationPeer(standAloneForm.btnSetAdd);
            var invokeProv = peer.GetPattern(PatternInterface.Invoke) as System.Windows.Automation.Provider.IInvokeProvider;

            if (invokeProv == null)
            {
                return;
            }

            invokeProv.Invoke();

            // Excl runs only after the Add click went through.
            Excl(null);
        }
        
        /// <summary>
        /// Raises change notifications for the seven checkbox-related properties so their bindings
        /// read them again. No value is changed here.
        /// </summary>
        private void UpdateCheckBoxes()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(TreeViewIsChecked)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(TreeListIsChecked)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ListViewIsChecked)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckCreatedIncl)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckUpdatedIncl)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckDeletedIncl)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckExcludeVisibility)));
        }

        /// <summary>
        /// Resets what the form shows, then rebuilds both header dictionaries with fresh filter
        /// collections. It loads the project only when a path is configured and the file exists.
        /// Otherwise the headers are replaced but no notification for them is raised here, and the
        /// model and views keep their previous contents.
        /// </summary>
        private void UpdateCreateMsiNewForm()
        {
            LogCreateMSI.Clear();
            MainTabControlSelectedIndex = 0;
            ProgressTime = "00:00";
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(WindowTitle)));
            UpdateCheckBoxes();

            // Registry columns: State has three fixed Created/Modified/Deleted checkboxes in both
            // the include and the exclude list. Type starts empty and is filled by
            // SetCheckBoxesForFilter after a load. Key, Value, Name and OldValue are free-text
            // "Contains" filters.
            HeadersRegistry = new Dictionary<HeaderType, Header>()
                {
                    {
                        HeaderType.State, new Header()
                        {
                            HeaderType = HeaderType.State,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_State"),
                            FilterDescription = "Show selected:",
                            IsTextFilter = false,
                            Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                                {
                                    new HeaderCheckBoxWrapper (null, "Incl") {
                                        // Every fixed state checkbox starts checked, so all three
                                        // states are shown until the user clears one.
                                        IsChecked = true,
                                        Name = "Created",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Incl") {
                                        IsChecked = true,
                                        Name = "Modified",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Incl") {
                                        IsChecked = true,
                                        Name = "Deleted",
                                        IsVisible = true
                                    }
                                },
                            FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                                {
                                    new HeaderCheckBoxWrapper (null, "Excl") {
                                        // The exclude side keeps its own checkbox objects, so the
                                        // include and exclude states filter independently.
                                        IsChecked = true,
                                        Name = "Created",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Excl") {
                                        IsChecked = true,
                                        Name = "Modified",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Excl") {
                                        IsChecked = true,
                                        Name = "Deleted",
                                        IsVisible = true
                                    }
                                },
                        }
                    },
                    {
                        HeaderType.Key, new Header()
                        {
                            HeaderType = HeaderType.Key,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Key"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true,
                        }
                    },
                    {
                        HeaderType.Value, new Header()
                        {
                            HeaderType = HeaderType.Value,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Value"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true,
                        }
                    },
                    {
                        HeaderType.Type, new Header()
                        {
                            HeaderType = HeaderType.Type,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Type"),
                            IsTextFilter = false,
                            FilterDescription = "Show selected:",
                            Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                            FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                        }
                    },
                    {
                        HeaderType.Name, new Header()
                        {
                            HeaderType = HeaderType.Name,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Name"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true,
                        }
                    },
                    {
                        HeaderType.OldValue, new Header()
                        {
                            HeaderType = HeaderType.OldValue,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_OldValue"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true,
                        }
                    },
                };

            // File columns follow the same pattern: State has the three fixed checkboxes, and
            // Directory and File are text filters. Extension starts empty and is filled after a
            // load. Size is a numeric text filter that takes a comparison such as ">100".
            Headers = new Dictionary<HeaderType, Header>()
                {
                    {
                        HeaderType.State, new Header()
                        {
                            HeaderType = HeaderType.State,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("Header_State"),
                            FilterDescription = "Show selected:",
                            IsTextFilter = false,
                            Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                                {
                                    new HeaderCheckBoxWrapper (null, "Incl") {
                                        // All checkboxes start checked here as well, so every file
                                        // state is visible at first.
                                        IsChecked = true,
                                        Name = "Created",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Incl") {
                                        IsChecked = true,
                                        Name = "Modified",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Incl") {
                                        IsChecked = true,
                                        Name = "Deleted",
                                        IsVisible = true
                                    }
                                },
                            FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                                {
                                    new HeaderCheckBoxWrapper (null, "Excl") {
                                        // The exclude side again gets separate instances from the
                                        // include side.
                                        IsChecked = true,
                                        Name = "Created",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Excl") {
                                        IsChecked = true,
                                        Name = "Modified",
                                        IsVisible = true
                                    },
                                    new HeaderCheckBoxWrapper (null, "Excl") {
                                        IsChecked = true,
                                        Name = "Deleted",
                                        IsVisible = true
                                    }
                                },
                        }
                    },
                    {
                        HeaderType.Directory, new Header()
                        {
                            HeaderType = HeaderType.Directory,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("Header_Directory"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true,
                        }
                    },
                    {
                        HeaderType.File, new Header()
                        {
                            HeaderType = HeaderType.File,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("Header_File"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true,
                        }
                    },
                    {
                        HeaderType.Extension, new Header()
                        {
                            HeaderType = HeaderType.Extension,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("Header_Extension"),
                            FilterDescription = "Show selected:",
                            IsTextFilter = false,
                            Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                            FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                        }
                    },
                    {
                        HeaderType.Size, new Header()
                        {
                            HeaderType = HeaderType.Size,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("Header_Size"),
                            FilterDescription = "More or less (>100 or <100)",
                            IsTextFilter = true,
                            IsNumeric = true,
                        }
                    }
                };

            // The serializer is created even when the load below is skipped.
            var serializer = new TSerializer<DiffFile>();

            // An empty path and a path to a missing file are treated the same: nothing is loaded.
            if (!string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) && ZlpIOHelper.FileExists(GeneralConfiguration.DiffFileLocation))
            {
                // The problem flag is cleared before each load attempt. It is set again only when
                // the load throws ApplicationException.
                GeneralConfiguration.CreateMsiNewFormHasProblem = false;
                try
                {
                    diffModel = serializer.Load(GeneralConfiguration.DiffFileLocation);

                    // Special case when file is Read Only.
                    mgpIsReadOnly = false;
                    // Probes write access by opening the existing file for GenericWrite and
                    // closing the handle at once; nothing is written. Win32 error 5 is access
                    // denied, which marks the project read-only. Any other Win32 error is ignored
                    // and leaves the flag false.
                    try
                    {
                        using (_ = new ZlpFileInfo(
                                    GeneralConfiguration.DiffFileLocation).CreateHandle(
                                        ZetaLongPaths.Native.CreationDisposition.OpenExisting,
                                        ZetaLongPaths.Native.FileAccess.GenericWrite,
                                        ZetaLongPaths.Native.FileShare.Read))
                        {
                        }
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        if (e.NativeErrorCode == 5)
                        {
                            mgpIsReadOnly = true;
                            // Inserting at index 0 puts the read-only warning first in the log,
                            // which was cleared at the start of this method.
                            LogCreateMSI.Insert(
                                0, new CommonLog(FormName.CreateMSI_v3_0, LogType.Warning, Messages.GetText("ReadOnlyMGPFileInfo"), string.Empty));
                        }
                    }

                    // WindowTitle is announced after the read-only flag has been decided.
                    OnPropertyChanged("WindowTitle");
                    // A freshly loaded project starts with the static change flag cleared.
                    DiffFile.IsChanged = false;

                    // Publishes the loaded model through GeneralConfiguration before the views are
                    // built from it.
                    GeneralConfiguration.DiffFileModel = diffModel;

                    // Include and exclude summaries are computed separately, for the file side and
                    // the registry side.
                    InclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Include);
                    ExclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Exclude);

                    InclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Include);
                    ExclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Exclude);

                    // Trees come first because the list items below are built from these tree
                    // items, not directly from the model.
                    TvItemsLocalDrives = GetFileTreeViewItemsFromModel(diffModel.LocalDrives.Drives);
                    ExpandTreeView(TvItemsLocalDrives, 2, 0);

                    TvItemsRegistry = GetRegistryTreeViewItemsFromModel(diffModel.Registry.RootKeys);
                    ExpandTreeView(TvItemsRegistry, 2, 0);

                    LvItemsLocalDrives = GetFileListViewItemsFromTree(TvItemsLocalDrives);
                    // Two CollectionViewSources over the same collection give two independent
                    // views. The include list and the exclude list can therefore filter the same
                    // items differently.
                    LvInclFileCVS = new CollectionViewSource() { Source = LvItemsLocalDrives };
                    LvExclFileCVS = new CollectionViewSource() { Source = LvItemsLocalDrives };
                    LvInclFileView = LvInclFileCVS.View;
                    LvExclFileView = LvExclFileCVS.View;

                    LvItemsRegistry = GetRegistryListViewItemsFromModel(TvItemsRegistry);
                    LvInclRegistryCVS = new CollectionViewSource() { Source = LvItemsRegistry };
                    LvExclRegistryCVS = new CollectionViewSource() { Source = LvItemsRegistry };
                    LvInclRegistryView = LvInclRegistryCVS.View;
                    LvExclRegistryView = LvExclRegistryCVS.View;

                    // Registry lookups are built on a worker thread while the rest of the load
                    // continues. IsLookupReadyToShow is false while the work runs and becomes true
                    // in the completion handler. When the worker is started from the UI thread,
                    // that handler runs back on the UI thread.
                    var worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
                    worker.RunWorkerCompleted += (param0, param1) =>
                    {
                        IsLookupReadyToShow = true;
                    };
                    worker.DoWork += (param0, param1) =>
                    {
                        IsLookupReadyToShow = false;
                        foreach (var item in TvItemsRegistry)
                        {
                            // Each root registry item builds its lookups against the full registry
                            // list, with true as the second argument.
                            item.BuildLookups(LvItemsRegistry, true);
                        }
                    };

                    worker.RunWorkerAsync();
                    // SetVisibility runs before the view filters below are attached and refreshed.
                    SetVisibility(null, true, true);

                    // Each filter casts the item to TreeViewItemShortNew and keeps it by its
                    // include or exclude visibility flag. Refresh applies the filter to the view
                    // right away.
                    LvInclFileView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleIncl;
                    LvInclFileView.Refresh();
                    LvExclFileView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleExcl;
                    LvExclFileView.Refresh();

                    LvInclRegistryView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleIncl;
                    LvInclRegistryView.Refresh();
                    LvExclRegistryView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleExcl;
                    LvExclRegistryView.Refresh();

                    // Tab wrappers are rebuilt from the newly loaded model on every load, so none
                    // carries state from an earlier project.
                    ApplicationWrapper = new CreateMsiNewTabs.ApplicationTabWrapper(diffModel);
                    OnPropertyChanged("WindowTitle");
                    ContextMenuWrapper = new CreateMsiNewTabs.ContextMenuWrapper(this);
                    PropertiesTabWrapper = new CreateMsiNewTabs.PropertiesTabWrapper(diffModel);
                    PermissionsTabWrapper = new CreateMsiNewTabs.PermissionsTabWrapper(diffModel);
                    SystemResourcesTabWrapper = new CreateMsiNewTabs.SystemResourcesTabWrapper(diffModel);
                    // The shortcut tab also receives this wrapper, as the context-menu wrapper
                    // does.
                    ShortcutTabWrapper = new CreateMsiNewTabs.ShortcutTabWrapper(diffModel, this);
                    // The tabs bind through these wrappers, so each project's new ones are announced.
                    foreach (var tabWrapper in new[] { "ApplicationWrapper", "PropertiesTabWrapper", "PermissionsTabWrapper", "SystemResourcesTabWrapper", "ShortcutTabWrapper" })
                    {
                        OnPropertyChanged(tabWrapper);
                    }

                    // The extension and registry-type checkbox lists are derived from the list
                    // items just built. They therefore have to run after those collections exist.
                    SetCheckBoxesForFilter(Headers[HeaderType.Extension], LvItemsLocalDrives);
                    SetCheckBoxesForFilter(HeadersRegistry[HeaderType.Type], LvItemsRegistry);
                }
                catch (InvalidCastException)
                {
                }
                catch (ApplicationException ae)
                {
                    // The message box is shown inside an OverrideCursor scope.
                    using (new OverrideCursor())
                    {
                        MsgBoxWPFWrapper.ShowMessage("Error", ae.Message, false, false);
                    }

                    // Only an ApplicationException marks the form as having a problem. An
                    // InvalidCastException is swallowed and leaves the flag false, and other
                    // exceptions propagate past this method.
                    GeneralConfiguration.CreateMsiNewFormHasProblem = true;
                }

                // The recent projects list is updated after a successful load and after an
                // ApplicationException alike.
                UpdateRecentProjectsList();

                // These notifications are raised whether or not the load succeeded. Bindings
                // therefore pick up the rebuilt header dictionaries and whatever tab wrappers now
                // exist.
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Headers)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(HeadersRegistry)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ApplicationWrapper)));
                OnPropertyChanged(nameof(ContextMenuWrapper));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(PropertiesTabWrapper)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(PermissionsTabWrapper)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SystemResourcesTabWrapper)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShortcutTabWrapper)));
            }
        }
        
        #endregion Logic

        #region Methods

        /// <summary>
        /// Groups the items by file extension or by registry value type, judged from the first
        /// item's node. Each group gets one include and one exclude checkbox, and each checkbox
        /// counts the items in that group visible on its side. The header's lists are then replaced
        /// by an "All" entry followed by the groups sorted by name. An empty sequence returns early
        /// and leaves the header's existing filters untouched. Example with extensions: a.txt
        /// visible for include, b.txt not, and c.dll visible for include gives include All 2, dll
        /// 1, txt 1 and exclude All 1, dll 0, txt 1.
        /// </summary>
        public void SetCheckBoxesForFilter(Header header, IEnumerable<TreeViewItemShortNew> items)
        {
            var checkboxList = new List<HeaderCheckBoxWrapper>();
            var checkboxListExcl = new List<HeaderCheckBoxWrapper>();

            if (!items.Any())
            {
                return;
            }

            // When the first node is neither a file nor a registry value, both flags are false. In
            // that case no existing checkbox ever matches, so each item adds its own pair of
            // entries with no name set.
            bool isExtension = items.FirstOrDefault().DiffFileNode as TFile != null;
            bool isType = items.FirstOrDefault().DiffFileNode as TRegValue != null;

            int val = 0, valex = 0;
            foreach (var item in items)
            {
                // A matching name is looked up only in the include list. Both lists gain entries
                // together, so a match there implies an entry with the same name in the exclude
                // list.
                var el = checkboxList.FirstOrDefault(
                    cb => isExtension
                    ? cb.Name.Equals(item.FileExtension)
                    : (isType && cb.Name.Equals(item.RegType.ToString())));

                if (el == null)
                {
                    // Checkboxes start checked so every group is shown. A new checkbox counts its
                    // first item only on the side where that item is visible.
                    var el1 = new HeaderCheckBoxWrapper(header.Filters, "Incl")
                    {
                        IsChecked = true,
                        IsVisible = item.IsVisibleIncl,
                        Count = item.IsVisibleIncl ? 1 : 0
                    };

                    var el2 = new HeaderCheckBoxWrapper(header.FiltersExcl, "Excl")
                    {
                        IsChecked = true,
                        IsVisible = item.IsVisibleExcl,
                        Count = item.IsVisibleExcl ? 1 : 0
                    };

                    if (isExtension)
                    {
                        el1.Name = item.FileExtension;
                        el2.Name = item.FileExtension;
                    }

                    if (isType)
                    {
                        el1.Name = item.RegType.ToString();
                        el2.Name = item.RegType.ToString();
                    }

                    checkboxList.Add(el1);
                    checkboxListExcl.Add(el2);
                }
                else
                {
                    // This is the exclude partner of the include match found above.
                    var el2 = checkboxListExcl.FirstOrDefault(
                    cb => isExtension
                    ? cb.Name.Equals(item.FileExtension)
                    : (isType && cb.Name.Equals(item.RegType.ToString())));

                    // Later items in a group count on the include side when visible there, and
                    // otherwise on the exclude side. Each such item is counted exactly once,
                    // decided by IsVisibleIncl alone.
                    if (item.IsVisibleIncl)
                    {
                        el.IsVisible = true;
                        el.Count++;
                    }
                    else
                    {
                        el2.IsVisible = true;
                        el2.Count++;
                    }
                }

                // The totals for the two "All" entries follow the same rule: each item adds to
                // exactly one of them.
                if (item.IsVisibleIncl)
                {
                    ++val;
                }
                else
                {
                    ++valex;
                }
            }

            {
                // The sorting reads the local lists, not the header collections, so clearing the
                // header lists next does not affect what is added afterwards.
                var sorted = checkboxList.OrderBy(el => el.Name);
                var sortedExcl = checkboxListExcl.OrderBy(el => el.Name);

                // Clearing drops any entries from a previous call, so repeated loads do not add
                // duplicate checkboxes.
                header.Filters.Clear();
                header.FiltersExcl.Clear();

                // "All" is added before the sorted groups, so it always comes first in both lists.
                header.Filters.Add(
                    new HeaderCheckBoxWrapper(header.Filters, "Incl") { IsChecked = true, Name = "All", IsVisible = true, Count = val });

                header.FiltersExcl.Add(
                    new HeaderCheckBoxWrapper(header.FiltersExcl, "Excl") { IsChecked = true, Name = "All", IsVisible = true, Count = valex });

                header.Filters.AddRange(sorted);
                header.FiltersExcl.AddRange(sortedExcl);
            }
        }

        #endregion Methods
    }
}
