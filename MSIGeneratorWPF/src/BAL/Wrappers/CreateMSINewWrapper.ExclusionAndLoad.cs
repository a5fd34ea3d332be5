using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Data;
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.Forms;
using MSIGeneratorWPF.Utils;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSINewWrapper : BasicWrapper
    {
        #region Private Methods

        #region Exclude functionality

        /// <summary>
        /// Adds selected item into exclude list
        /// </summary>
        /// <param name="args"></param>
        private void AddToExclusionList(object args)
        {
            // The method acts only on the current tree or list selection; with nothing selected it
            // does nothing at all.
            if (SelectedItem == null)
            {
                return;
            }

            // The command parameter must be the exclusion list name as a string; any other
            // argument, including null, ends the call silently.
            if (!(args is string excludeListName))
            {
                return;
            }

            // The exclusion lists live on the configuration wrapper from the pool; if that entry
            // is missing or of another type, nothing is added.
            if (!(Pools.GetWrapper(FormName.Configuration) is ConfigurationWrapper configurationWrapper))
            {
                return;
            }

            var excListIsFound = false;
            // Every list is scanned and the selection is overwritten on each match, so with
            // duplicate names the last matching list ends up selected; string.Equals here is
            // ordinal and case-sensitive.
            foreach (var excList in configurationWrapper.ExcLists)
            {
                if (excList.Name.Equals(excludeListName))
                {
                    // The list is selected on the configuration wrapper before the edit form is
                    // shown.
                    configurationWrapper.SelectedExcList = excList;
                    excListIsFound = true;
                }
            }

            // An unknown list name stops here, before any form is opened.
            if (!excListIsFound)
            {
                return;
            }

            // The form is shown first and only then fetched from Pools.Forms, so the early returns
            // below leave it open with nothing filled in.
            Pools.Show(FormName.StandardExclusionFileAddEdit);
            if (!(Pools.Forms[FormName.StandardExclusionFileAddEdit] is StandardExclusionFileEdit editForm))
            {
                return;
            }

            //determine with Tab need to be selected
            var tabIndex = -1;
            // Maps the node type to the edit form's tab: directory to 0, registry key to 1, and
            // file or registry value to 2; any other node type leaves -1.
            switch (SelectedItem.DiffFileNode.ItemType)
            {
                case TNode.NodeType.File:
                case TNode.NodeType.RegValue:
                    {
                        tabIndex = 2;
                        break;
                    }

                case TNode.NodeType.Directory:
                    {
                        tabIndex = 0;
                        break;
                    }

                case TNode.NodeType.RegKey:
                    {
                        tabIndex = 1;
                        break;
                    }
            }

            // Unmapped node types end here, after the list has been selected and the form shown.
            if (tabIndex == -1)
            {
                return;
            }

            //define location and name
            var location = string.Empty;
            var name = string.Empty;
            // Registry items use their parent path as location and their own name as the name
            // pattern. Files and directories use their full path as the location with no name
            // pattern, so a file is excluded by its complete path.
            switch (SelectedItem.DiffFileNode.ItemType)
            {
                case TNode.NodeType.RegKey:
                case TNode.NodeType.RegValue:
                    {
                        location = SelectedItem.ParentFullPath;
                        // The name is trimmed and then regex-escaped so dots and similar
                        // characters match literally, e.g. "a.b" becomes "a\.b". An empty name
                        // becomes ".*", which matches any name.
                        name = string.IsNullOrEmpty(SelectedItem.Name) ? ".*" : Regex.Escape(SelectedItem.Name.Trim());
                        break;
                    }

                case TNode.NodeType.Directory:
                case TNode.NodeType.File:
                    {
                        location = SelectedItem.DiffFileNode.FullPath;
                        name = string.Empty;
                        break;
                    }
            }

            // Selecting the tab before filling the text boxes puts the form on the page that
            // matches the item type before the add is triggered.
            editForm.tab.SelectedIndex = tabIndex;
            // The path is regex-escaped so it is taken literally by the regex-based exclusion,
            // and the leading "^" anchors it to the start. With no trailing "$", the location also
            // matches anything beneath it, e.g. C:\App becomes ^C:\\App and also matches
            // C:\App\bin.
            var fullpath = string.IsNullOrEmpty(location.Trim()) ? string.Empty : "^" + Regex.Escape(location.Trim());
            // The name is not escaped again here because it was escaped or set to ".*" above. It
            // is anchored at both ends so it must match the whole name: "a\.b" becomes "^a\.b$"
            // and ".*" becomes "^.*$". Files and directories get an empty name pattern.
            var regexName = string.IsNullOrEmpty(name.Trim()) ? string.Empty : "^" + name.Trim() + "$";
            editForm.tbSetLocation.Text = fullpath;
            editForm.tbSetName.Text = regexName;
            // Presses the form's Add button through its UI Automation peer; invoking the peer
            // raises the button's Click, so the form's own add handler consumes tbSetLocation and
            // tbSetName just as if the user had clicked.
            var buttonAutomationPeer = new ButtonAutomationPeer(editForm.btnSetAdd);
            // If the peer offers no Invoke pattern, the fields stay filled but nothing is added
            // and the call ends.
            if (!(buttonAutomationPeer.GetPattern(PatternInterface.Invoke) is IInvokeProvider invokeProv))
            {
                return;
            }

            invokeProv.Invoke();

            // Runs only after the automated add has completed.
            Excl(null);
        }

        #endregion Exclude functionality

        /// <summary>
        /// Updates CheckBoxes lists for files, regisries, types and extensions filters
        /// </summary>
        private void UpdateCheckBoxes()
        {
            // Only raises change notifications so that bindings re-read these view and
            // state-filter properties; no values are changed here.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(TreeViewIsChecked)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(TreeListIsChecked)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ListViewIsChecked)));

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckCreatedIncl)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckUpdatedIncl)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckDeletedIncl)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCheckExcludeVisibility)));
        }

        /// <summary>
        /// Updates CreateMsiNew form by deserializing the file with DiffModel (mgp file)
        /// </summary>
        private void UpdateCreateMsiNewForm()
        {
            // View state from any previously loaded project is reset before the new file is read.
            LogCreateMSI.Clear();
            MainTabControlSelectedIndex = 0;
            ProgressTime = "00:00";
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(WindowTitle)));

            // Refreshes the checkbox bindings up front, before any load is attempted.
            UpdateCheckBoxes();

            // prepare filters and columns headers for file lists
            HeadersRegistry = new Dictionary<HeaderType, Header>
                {
                    {
                        HeaderType.State,
                        new Header()
                        {
                            HeaderType = HeaderType.State,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_State"),
                            FilterDescription = "Show selected:",
                            IsTextFilter = false,
                            Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                            {
                                new HeaderCheckBoxWrapper(null, "Incl")
                                {
                                    // State filters are fixed to three checked entries with null
                                    // counts, unlike the Type filter below, which starts empty and
                                    // is filled from the data by SetCheckBoxesForFilter.
                                    IsChecked = true,
                                    Name = "Created",
                                    IsVisible = true,
                                    Count = null
                                },
                                new HeaderCheckBoxWrapper(null, "Incl")
                                {
                                    IsChecked = true,
                                    Name = "Modified",
                                    IsVisible = true,
                                    Count = null
                                },
                                new HeaderCheckBoxWrapper(null, "Incl")
                                {
                                    IsChecked = true,
                                    Name = "Deleted",
                                    IsVisible = true,
                                    Count = null
                                }
                            },
                            FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                            {
                                new HeaderCheckBoxWrapper(null, "Excl")
                                {
                                    // The Excl collection mirrors the Incl one, so the included
                                    // and excluded lists each keep their own independent filter
                                    // state.
                                    IsChecked = true,
                                    Name = "Created",
                                    IsVisible = true,
                                    Count = null
                                },
                                new HeaderCheckBoxWrapper(null, "Excl")
                                {
                                    IsChecked = true,
                                    Name = "Modified",
                                    IsVisible = true,
                                    Count = null
                                },
                                new HeaderCheckBoxWrapper(null, "Excl")
                                {
                                    IsChecked = true,
                                    Name = "Deleted",
                                    IsVisible = true,
                                    Count = null
                                }
                            }
                        }
                    },
                    {
                        HeaderType.Key,
                        new Header()
                        {
                            HeaderType = HeaderType.Key,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Key"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true
                        }
                    },
                    {
                        HeaderType.Value,
                        new Header()
                        {
                            HeaderType = HeaderType.Value,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Value"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true
                        }
                    },
                    {
                        HeaderType.Type,
                        new Header()
                        {
                            HeaderType = HeaderType.Type,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Type"),
                            IsTextFilter = false,
                            FilterDescription = "Show selected:",
                            Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                            FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                        }
                    },
                    {
                        HeaderType.Name,
                        new Header()
                        {
                            HeaderType = HeaderType.Name,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_Name"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true
                        }
                    },
                    {
                        HeaderType.OldValue,
                        new Header()
                        {
                            HeaderType = HeaderType.OldValue,
                            TextFilter = string.Empty,
                            TextFilterExcl = string.Empty,
                            HeaderText = Messages.GetText("HeaderRegistry_OldValue"),
                            FilterDescription = "Contains:",
                            IsTextFilter = true
                        }
                    }
                };
            // File headers follow the same pattern as the registry ones. State is fixed and
            // Extension starts empty until SetCheckBoxesForFilter fills it. Size is a numeric text
            // filter whose description shows the > or < comparison form.
            Headers = new Dictionary<HeaderType, Header>
                        {
                            {
                                HeaderType.State, new Header
                                {
                                    HeaderType = HeaderType.State,
                                    TextFilter = string.Empty,
                                    TextFilterExcl = string.Empty,
                                    HeaderText = Messages.GetText("Header_State"),
                                    FilterDescription = "Show selected:",
                                    IsTextFilter = false,
                                    Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                                    {
                                        new HeaderCheckBoxWrapper(null, "Incl")
                                        {
                                            // All three state entries start checked, so a freshly
                                            // loaded project shows every state.
                                            IsChecked = true,
                                            Name = "Created",
                                            IsVisible = true,
                                            Count = null
                                        },
                                        new HeaderCheckBoxWrapper(null, "Incl")
                                        {
                                            IsChecked = true,
                                            Name = "Modified",
                                            IsVisible =  true,
                                            Count = null
                                        },
                                        new HeaderCheckBoxWrapper(null, "Incl")
                                        {
                                            IsChecked = true,
                                            Name = "Deleted",
                                            IsVisible = true,
                                            Count = null
                                        }
                                    },

                                    FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                                    {
                                        new HeaderCheckBoxWrapper(null, "Excl")
                                        {
                                            // Same starting state for the excluded list's state
                                            // filter.
                                            IsChecked = true,
                                            Name = "Created",
                                            IsVisible = true,
                                            Count = null
                                        },
                                        new HeaderCheckBoxWrapper(null, "Excl")
                                        {
                                            IsChecked = true,
                                            Name = "Modified",
                                            IsVisible =  true,
                                            Count = null
                                        },
                                        new HeaderCheckBoxWrapper(null, "Excl")
                                        {
                                            IsChecked = true,
                                            Name = "Deleted",
                                            IsVisible = true,
                                            Count = null
                                        }
                                    }
                                }
                            },
                            {
                                HeaderType.Directory,
                                new Header
                                {
                                    HeaderType = HeaderType.Directory,
                                    TextFilter = string.Empty,
                                    TextFilterExcl = string.Empty,
                                    HeaderText = Messages.GetText("Header_Directory"),
                                    FilterDescription = "Contains:",
                                    IsTextFilter = true
                                }
                            },
                            {
                                HeaderType.File,
                                new Header
                                {
                                    HeaderType = HeaderType.File,
                                    TextFilter = string.Empty,
                                    TextFilterExcl = string.Empty,
                                    HeaderText = Messages.GetText("Header_File"),
                                    FilterDescription = "Contains:",
                                    IsTextFilter = true
                                }
                            },
                            {
                                HeaderType.Extension,
                                new Header
                                {
                                    HeaderType = HeaderType.Extension,
                                    TextFilter = string.Empty,
                                    TextFilterExcl = string.Empty,
                                    HeaderText = Messages.GetText("Header_Extension"),
                                    FilterDescription = "Show selected:",
                                    IsTextFilter = false,
                                    Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                                    FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                                }
                            },
                            {
                                HeaderType.Size,
                                new Header
                                {
                                    HeaderType = HeaderType.Size,
                                    TextFilter = string.Empty,
                                    TextFilterExcl = string.Empty,
                                    HeaderText = Messages.GetText("Header_Size"),
                                    FilterDescription = "More or less (>100 or <100)",
                                    IsTextFilter = true,
                                    IsNumeric = true
                                }
                            }
                        };

            // Typed serializer for the diff model (mgp) file.
            var ser = new TSerializer<DiffFile>();
            // Loading only happens when a location is configured and the file exists; otherwise
            // only the reset above takes effect. The problem flag, the loaded model and the
            // property notifications further down are left untouched in that case.
            if (!string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) && ZetaLongPaths.ZlpIOHelper.FileExists(GeneralConfiguration.DiffFileLocation))
            {
                // Cleared before loading and set again only if an ApplicationException is caught.
                GeneralConfiguration.CreateMsiNewFormHasProblem = false;

                try
                {
                    // Exceptions other than InvalidCastException and ApplicationException are not
                    // caught here and propagate to the caller.
                    diffModel = ser.Load(GeneralConfiguration.DiffFileLocation);

                    // The file is assumed writable, then probed by opening an existing-file handle
                    // with GenericWrite access and disposing it at once.
                    mgpIsReadOnly = false;
                    try
                    {
                        using (var myHandle = new ZetaLongPaths.ZlpFileInfo(GeneralConfiguration.DiffFileLocation).CreateHandle(
                            ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericWrite,
                                ZetaLongPaths.Native.FileShare.Read))
                        {
                            // handle is opened, we do not need any functionality here
                        }
                    }
                    catch (Win32Exception win32Exception)
                    {
                        // Native error 5 is the Win32 access-denied code. Only that error marks
                        // the project read-only and puts a warning at the top of the log. Any
                        // other Win32 error leaves mgpIsReadOnly false.
                        if (win32Exception.NativeErrorCode == 5)
                        {
                            mgpIsReadOnly = true;
                            LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSINew, LogType.Warning, Messages.GetText("ReadOnlyMGPFileInfo"), string.Empty));
                        }
                    }

                    OnPropertyChanged(nameof(WindowTitle));
                    // The just-loaded model is marked as having no unsaved changes.
                    DiffFile.IsChanged = false;

                    // Publishes the loaded model through GeneralConfiguration.DiffFileModel.
                    GeneralConfiguration.DiffFileModel = diffModel;

                    // Included and excluded summary info is computed separately for files and for
                    // registry values.
                    InclFileInfo = diffModel.LocalDrives.FilesInfo();
                    ExclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Excl);
                    InclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo();
                    ExclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Excl);

                    // The order matters: the trees are built and expanded first, and the list
                    // items are then derived from those tree items, not from the model.
                    TvItemsLocalDrives = GetFileTreeViewItemsFromModel(diffModel.LocalDrives.Drives);

                    ExpandTreeView(TvItemsLocalDrives);
                    TvItemsRegistry = GetRegistryTreeViewItemsFromModel(diffModel.Registry.RootKeys);

                    ExpandTreeView(TvItemsRegistry);

                    LvItemsLocalDrives = GetFileListViewItemsFromTree(TvItemsLocalDrives);
                    // Two CollectionViewSources over the same item list give two independent
                    // views, so the included and excluded lists can apply different filters to one
                    // shared collection.
                    LvInclFileCVS = new CollectionViewSource { Source = LvItemsLocalDrives };
                    LvExclFileCVS = new CollectionViewSource { Source = LvItemsLocalDrives };
                    LvInclFileView = LvInclFileCVS.View;
                    LvExclFileView = LvExclFileCVS.View;

                    // Registry list items are likewise derived from the registry tree just built.
                    LvItemsRegistry = GetRegistryListViewItemsFromModel(TvItemsRegistry);
                    LvInclRegistryCVS = new CollectionViewSource { Source = LvItemsRegistry };
                    LvExclRegistryCVS = new CollectionViewSource { Source = LvItemsRegistry };
                    LvInclRegistryView = LvInclRegistryCVS.View;
                    LvExclRegistryView = LvExclRegistryCVS.View;

                    // do asynchronous lookup build
                    var worker = new BackgroundWorker
                    {
                        WorkerSupportsCancellation = true
                    };
                    // The flag turns true when the background build completes.
                    worker.RunWorkerCompleted += (param0, param1) => IsLookupReadyToShow = true;
                    worker.DoWork += (param0, param1) =>
                    {
                        // The flag is cleared on the worker thread, so between RunWorkerAsync and
                        // the start of DoWork it keeps its previous value.
                        IsLookupReadyToShow = false;
                        foreach (var item in TvItemsRegistry)
                        {
                            // Builds lookups for each root registry tree item against the registry
                            // list items, while the UI thread goes on to set filters and
                            // checkboxes over the same collections.
                            item.BuildLookups(LvItemsRegistry, true);
                        }
                    };
                    // Runs asynchronously; the rest of the load does not wait for it.
                    worker.RunWorkerAsync();

                    // Runs before the view filters and SetCheckBoxesForFilter, both of which read
                    // each item's IsVisibleIncl and IsVisibleExcl.
                    SetVisibility(null, true, true);

                    // Each predicate casts items to TreeViewItemShortNew. Refresh re-applies the
                    // predicate, so the included view keeps only items whose IsVisibleIncl is
                    // true.
                    LvInclFileView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleIncl;
                    LvInclFileView.Refresh();

                    // The excluded view of the same items keeps those with IsVisibleExcl.
                    LvExclFileView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleExcl;
                    LvExclFileView.Refresh();

                    LvInclRegistryView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleIncl;
                    LvInclRegistryView.Refresh();

                    LvExclRegistryView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleExcl;
                    LvExclRegistryView.Refresh();

                    // The tab wrappers are rebuilt from the new model. On a caught failure earlier
                    // in the try block they are not reassigned and keep whatever they held before.
                    ApplicationWrapper = new ApplicationTabWrapper(diffModel);
                    OnPropertyChanged(nameof(WindowTitle));

                    // The context menu wrapper is built around this wrapper rather than around the
                    // model.
                    ContextMenuWrapper = new ContextMenuWrapper(this);

                    PropertiesTabWrapper = new PropertiesTabWrapper(diffModel);

                    PermissionsTabWrapper = new PermissionsTabWrapper(diffModel);

                    SystemResourcesTabWrapper = new SystemResourcesTabWrapper(diffModel);

                    ShortcutTabWrapper = new ShortcutTabWrapper(diffModel, this);

                    // Fills the extension and registry-type checkboxes from the list items, after
                    // their visibility has been set above.
                    SetCheckBoxesForFilter(Headers[HeaderType.Extension], LvItemsLocalDrives);
                    SetCheckBoxesForFilter(HeadersRegistry[HeaderType.Type], LvItemsRegistry);
                }
                catch (InvalidCastException)
                {
                    // no need to show these errors
                }
                catch (ApplicationException exc)
                {
                    using (new OverrideCursor())
                    {
                        // The error text is shown in a message box inside an OverrideCursor scope.
                        MsgBoxWPFWrapper.ShowMessage("Error", exc.Message);
                    }

                    // Marks the form as having a load problem.
                    GeneralConfiguration.CreateMsiNewFormHasProblem = true;
                }

                // Runs whether the load succeeded or an exception was caught and handled.
                UpdateRecentProjectsList();

                // These notifications are raised inside the existence check even after a handled
                // failure, so bindings pick up the rebuilt headers and the current wrapper
                // instances.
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

        /// <summary>
        /// Fills filter with values
        /// For File names it is file extensions
        /// For Registries it is value types
        /// </summary>
        /// <param name="header"></param>
        /// <param name="items"></param>
        public void SetCheckBoxesForFilter(Header header, IEnumerable<TreeViewItemShortNew> items)
        {
            // The entries are gathered in temporary lists and copied into the header's collections
            // only at the end, so those collections are cleared and refilled in one step.
            var tempFiltersIncl = new List<HeaderCheckBoxWrapper>();
            var tempFiltersExcl = new List<HeaderCheckBoxWrapper>();

            // With no items the method returns early, and the header keeps whatever filters it
            // already had. The sequence is enumerated several times (Any, FirstOrDefault,
            // foreach).
            if (!items.Any())
            {
                return;
            }

            // set flag indicating header is for file list or registry lists
            var isExtension = items.FirstOrDefault().DiffFileNode is TFile;
            // The kind of filter is decided from the first item only: TFile means file extensions
            // and TRegValue means registry value types.
            var isType = items.FirstOrDefault().DiffFileNode is TRegValue;

            var filterInclVisible = 0;
            var filterExclVisible = 0;

            foreach (var item in items)
            {
                // Lookup is done in the Incl list only; the Excl list always gets its twin entry
                // with the same name at the same time, so a match here implies one there.
                var checkBoxWrapper = tempFiltersIncl.FirstOrDefault(el =>
                {
                    if (isExtension)
                    {
                        return el.Name.Equals(item.FileExtension);
                    }

                    return isType && el.Name.Equals(item.RegType.ToString());
                });

                // The first item with a new extension or type creates a pair of entries, each
                // visible and counted as 1 only if the item is visible in that list.
                if (checkBoxWrapper == null)
                {
                    // adding new checkboxwrapper to the list
                    // for extension or type
                    var t1 = new HeaderCheckBoxWrapper(header.Filters, "Incl")
                    {
                        IsChecked = true,
                        IsVisible = item.IsVisibleIncl,
                        Count = item.IsVisibleIncl ? 1 : 0
                    };

                    // Both entries start checked, so a newly seen extension or type is shown by
                    // default.
                    var t2 = new HeaderCheckBoxWrapper(header.FiltersExcl, "Excl")
                    {
                        IsChecked = true,
                        IsVisible = item.IsVisibleExcl,
                        Count = item.IsVisibleExcl ? 1 : 0
                    };

                    if (isExtension)
                    {
                        t1.Name = item.FileExtension;
                        t2.Name = item.FileExtension;
                    }

                    if (isType)
                    {
                        t1.Name = item.RegType.ToString();
                        t2.Name = item.RegType.ToString();
                    }

                    tempFiltersIncl.Add(t1);
                    tempFiltersExcl.Add(t2);
                }
                else
                {
                    // Finds the Excl twin of the already existing entry.
                    var checkBoxWrapperExcl = tempFiltersExcl.FirstOrDefault(el =>
                    {
                        if (isExtension)
                        {
                            return el.Name.Equals(item.FileExtension);
                        }

                        return isType && el.Name.Equals(item.RegType.ToString());
                    });

                    // only counts should be incremented
                    if (item.IsVisibleIncl)
                    {
                        // Each later item is counted on exactly one side. Items visible in the
                        // included list count on the Incl entry; all other items count on the Excl
                        // entry, regardless of IsVisibleExcl. For example, ".dll" items with
                        // IsVisibleIncl true, false, true and IsVisibleExcl true on the first give
                        // Incl 2 and Excl 2.
                        checkBoxWrapper.IsVisible = true;
                        checkBoxWrapper.Count++;
                    }
                    else
                    {
                        checkBoxWrapperExcl.IsVisible = true;
                        checkBoxWrapperExcl.Count++;
                    }
                }

                // Running totals for the "All" entries use the same split: items visible in the
                // included list versus all others.
                if (item.IsVisibleIncl)
                {
                    filterInclVisible++;
                }
                else
                {
                    filterExclVisible++;
                }
            }

            // Sorted by name with the default string comparison; OrderBy is deferred and is
            // evaluated at AddRange, which reads the temporary lists rather than the collections
            // being cleared.
            var tempList = tempFiltersIncl.OrderBy(el => el.Name);
            var tempListExcl = tempFiltersExcl.OrderBy(el => el.Name);
            // Each collection ends up with "All" first, followed by the sorted names, e.g. All(5),
            // .dll(3), .exe(2).
            header.Filters.Clear();
            header.FiltersExcl.Clear();
            // The "All" entries are always visible and checked, and carry the total counts.
            header.Filters.Add(new HeaderCheckBoxWrapper(header.Filters, "Incl")
            {
                IsChecked = true,
                Name = "All",
                IsVisible = true,
                Count = filterInclVisible
            });

            header.FiltersExcl.Add(new HeaderCheckBoxWrapper(header.FiltersExcl, "Excl")
            {
                IsChecked = true,
                Name = "All",
                IsVisible = true,
                Count = filterExclVisible
            });

            header.Filters.AddRange(tempList);
            header.FiltersExcl.AddRange(tempListExcl);
        }

        #endregion Private Methods
    }
}
