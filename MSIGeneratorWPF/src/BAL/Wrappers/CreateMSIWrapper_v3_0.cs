/*
 * Holds the binding state for a package-creation editor window: file and registry tree and list
 * collections, collection views, include/exclude state filters, progress text and a computed
 * window title, each setter raising PropertyChanged for WPF bindings. The six include/exclude
 * flags don't have their own fields; they read and write the TabSettings entry picked by
 * CurrentTab, so the File and Registry tabs each keep separate filter choices. Changing one of
 * these flags calls SetVisibility and, when ListViewIsChecked is set, copies the value onto the
 * matching state filter header. Setting CreatePackageIsRunning to false cancels TokenSource, which
 * links the running flag to cancellation of a build.
 */
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.Configurations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZetaLongPaths;
using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL.Wrappers {
	public partial class CreateMSIWrapper_v3_0 : BasicWrapper {
		private DiffFile diffModel;

		// treeview and list view
		private bool inclTreeViewIsFocused;
		private bool exclTreeViewIsFocused;
		private bool treeListIsFocused;

		private TreeViewItemShortNew selectedItem;
		private TreeViewItemShortNew selectedBranch;

		private bool createPackageIsRunning;

		private bool showLookup;
		private bool isLookupReadyToShow;
		private bool isRegistered;

		private ListSortDirection sortOrder;

		private CreateMsiTabs currentTab;
		private string lastTabItemHeader;

		private ICollectionView lvInclFileView;
		private ICollectionView lvExclFileView;
		private ICollectionView lvInclRegistryView;
		private ICollectionView lvExclRegistryView;

		private Dictionary<State, uint> inclRegistryValueInfo;
		private Dictionary<State, uint> exclRegistryValueInfo;

		private Dictionary<State, uint> inclFileInfo;
		private Dictionary<State, uint> exclFileInfo;

		private bool isSaved;
		private bool mgpIsReadOnly;

		/// <summary>
		/// Holds only File and Registry entries, so any flag property read or written while
		/// CurrentTab has another value throws KeyNotFoundException. Each TabSettings instance is
		/// created once here and then changed in place, never replaced.
		/// </summary>
		private readonly Dictionary<CreateMsiTabs, TabSettings> fileRegTabsSettings = new Dictionary<CreateMsiTabs, TabSettings> {
			{CreateMsiTabs.File, new TabSettings()},
			{CreateMsiTabs.Registry, new TabSettings()},
		};

		public CreateMSIWrapper_v3_0() {
			// Goes through the property, so PropertyChanged fires only if the licence value
			// differs from the default false.
			IsRegistered = CurrentConfiguration.IsLicensed;

			// Both events are constructed in the signalled state, so a Wait on either returns at
			// once until some caller resets it.
			CheckForMsmResetEventNewDesign = new ManualResetEventSlim(true);
			CheckForLicenseResetEventNewDesign = new ManualResetEventSlim(true);
			// This is the editor that Pools opens, so the builds wait on its events and report to it.
			GeneralConfiguration.NewDesigned = true;
		}

	
		/// <summary>
		/// Raises PropertyChanged only on a real change, so setting the same time text again causes
		/// no extra UI refresh.
		/// </summary>
		public string ProgressTime {
			get {
				return progressTime;
			}
			set {
				if (progressTime != value) {
					progressTime = value;
					OnPropertyChanged("ProgressTime");
				}
			}
		}
		/// <summary>
		/// Has no backing field in this class and reads the global configuration on every get.
		/// </summary>
		public bool IsNewVersionAvailable {
			get {
				return GeneralConfiguration.IsNewVersionAvailable;
			}
		}
		public CollectionViewSource LvInclFileCVS {
			get;
			set;
		}
		public CollectionViewSource LvExclFileCVS {
			get;
			set;
		}
		public CollectionViewSource LvInclRegistryCVS {
			get;
			set;
		}
		public CollectionViewSource LvExclRegistryCVS {
			get;
			set;
		}
		public Dictionary<HeaderType, Header> Headers {
			get;
			set;
		}
		public Dictionary<HeaderType, Header> HeadersRegistry {
			get;
			set;
		}
		public bool IsAlwaysExcludeButtonPressed {
			get;
			set;
		}

		private int mainTabControlSelectedIndex;
		/// <summary>
		/// Unlike most setters here, this one raises PropertyChanged even when the index does not
		/// change.
		/// </summary>
		public int MainTabControlSelectedIndex {
			get {
				return mainTabControlSelectedIndex;
			}
			set {
				mainTabControlSelectedIndex = value;
				OnPropertyChanged("MainTabControlSelectedIndex");
			}
		}

		public bool ShowLookup {
			get {
				return showLookup;
			}
			set {
				if (value != showLookup) {
					showLookup = value;
					OnPropertyChanged("ShowLookup");
				}
			}
		}

		public bool IsLookupReadyToShow {
			get {
				return isLookupReadyToShow;
			}
			set {
				if (value != isLookupReadyToShow) {
					isLookupReadyToShow = value;
					OnPropertyChanged("IsLookupReadyToShow");
				}
			}
		}

		/// <summary>
		/// Setting this to true does not create a token. Setting it to false cancels any existing
		/// TokenSource before notifying, so bound controls see the new state after cancellation has
		/// been requested.
		/// </summary>
		public bool CreatePackageIsRunning {
			get {
				return createPackageIsRunning;
			}

			set {
				if (value != createPackageIsRunning) {
					createPackageIsRunning = value;
					if (!createPackageIsRunning && TokenSource != null) {
						TokenSource.Cancel();
					}
					OnPropertyChanged("CreatePackageIsRunning");
				}
			}
		}

		/// <summary>
		/// Computed on each get, with precedence App-V, then App-V 5, then MST, then plain MSI. The
		/// App-V 5 title is the App-V text with "5" appended. For example, App-V 5 checked, a diff
		/// file at C:\p\a.mgp and a read-only flag give "&lt;App-V text&gt;5 - a.mgp [Read-only]".
		/// </summary>
		public string WindowTitle {
			get {
				if (ApplicationWrapper == null) {
					return string.Empty;
				}

				string title;
				if (ApplicationWrapper.IsAppvChecked) {
					title = Messages.GetText("createappv_Window_1");
				} else if (ApplicationWrapper.IsAppv5Checked) {
					title = Messages.GetText("createappv_Window_1") + "5";
				} else if (ApplicationWrapper.IsMstChecked) {
					title = Messages.GetText("createmst_Window_1");
				} else {
					title = Messages.GetText("createmsi_Window_1");
				}

				if (!string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)) {
					try {
						// If the path is rejected with ArgumentException, the catch leaves the
						// base title without the file name or the read-only marker, because the
						// append is the only step that can throw.
						title += " - " + ZlpPathHelper.GetFileNameFromFilePath(GeneralConfiguration.DiffFileLocation);
						if (mgpIsReadOnly) {
							title += "" + " [Read-only]";
						}
					} catch (ArgumentException) {
					}
				}

				return title;
			}
		}

		public ManualResetEventSlim CheckForMsmResetEventNewDesign {
			get;
			set;
		}
		public ManualResetEventSlim CheckForLicenseResetEventNewDesign {
			get;
			set;
		}

		/// <summary>
		/// Exclude-side flags pass false as the first SetVisibility argument and change FiltersExcl
		/// headers. The include-side ones pass true and change Filters. The second and third
		/// arguments select the File or Registry tab.
		/// </summary>
		public bool IsCheckCreatedExcl {
			get {
				return fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl;
			}
			set {
				if (fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl != value) {
					fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl = value;

					switch (CurrentTab) {
						case CreateMsiTabs.File:
							SetVisibility(false, true, false);

							if (ListViewIsChecked) {
								// Finds the header by its exact display name. If the header is
								// missing the flag is still stored, but the list filter is left as
								// it was.
								var header = Headers[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Created"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
						case CreateMsiTabs.Registry:
							SetVisibility(false, false, true);

							if (ListViewIsChecked) {
								var header = HeadersRegistry[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Created"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
					}

					OnPropertyChanged("IsCheckCreatedExcl");
				}
			}
		}
		/// <summary>
		/// "Updated" flags map to the header named "Modified". A rename on either side would
		/// quietly stop the header from mirroring this flag.
		/// </summary>
		public bool IsCheckUpdatedExcl {
			get {
				return fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl;
			}
			set {
				if (fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl != value) {
					fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl = value;

					switch (CurrentTab) {
						case CreateMsiTabs.File:
							SetVisibility(false, true, false);

							if (ListViewIsChecked) {
								var header = Headers[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Modified"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
						case CreateMsiTabs.Registry:
							SetVisibility(false, false, true);

							if (ListViewIsChecked) {
								var header = HeadersRegistry[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Modified"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
					}

					OnPropertyChanged("IsCheckUpdatedExcl");
				}
			}
		}
		/// <summary>
		/// Returns early on an unchanged value so bindings are not notified without need.
		/// </summary>
		public bool IsRegistered {
			get {
				return isRegistered;
			}
			set {
				if (isRegistered == value) {
					return;
				}

				isRegistered = value;
				OnPropertyChanged("IsRegistered");
			}
		}
		/// <summary>
		/// Works like the other exclude flags, but mirrors onto the "Deleted" state header.
		/// </summary>
		public bool IsCheckDeletedExcl {
			get {
				return fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl;
			}
			set {
				if (fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl != value) {
					fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl = value;

					switch (CurrentTab) {
						case CreateMsiTabs.File:
							SetVisibility(false, true, false);

							if (ListViewIsChecked) {
								var header = Headers[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Deleted"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
						case CreateMsiTabs.Registry:
							SetVisibility(false, false, true);

							if (ListViewIsChecked) {
								var header = HeadersRegistry[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Deleted"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
					}

					OnPropertyChanged("IsCheckDeletedExcl");
				}
			}
		}
		/// <summary>
		/// Works like IsCheckCreatedExcl, but updates the include list's Filters collection and
		/// passes true to SetVisibility.
		/// </summary>
		public bool IsCheckCreatedIncl {
			get {
				return fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl;
			}
			set {
				if (fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl != value) {
					fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl = value;

					switch (CurrentTab) {
						case CreateMsiTabs.File:
							SetVisibility(true, true, false);

							if (ListViewIsChecked) {
								var header = Headers[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Created"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
						case CreateMsiTabs.Registry:
							SetVisibility(true, false, true);

							if (ListViewIsChecked) {
								var header = HeadersRegistry[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Created"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
					}

					OnPropertyChanged("IsCheckCreatedIncl");
				}
			}
		}
		/// <summary>
		/// Include-side counterpart of IsCheckUpdatedExcl, and it also targets the "Modified"
		/// header.
		/// </summary>
		public bool IsCheckUpdatedIncl {
			get {
				return fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl;
			}
			set {
				if (fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl != value) {
					fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl = value;

					switch (CurrentTab) {
						case CreateMsiTabs.File:
							SetVisibility(true, true, false);

							if (ListViewIsChecked) {
								var header = Headers[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Modified"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
						case CreateMsiTabs.Registry:
							SetVisibility(true, false, true);

							if (ListViewIsChecked) {
								var header = HeadersRegistry[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Modified"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
					}

					OnPropertyChanged("IsCheckUpdatedIncl");
				}
			}
		}
		/// <summary>
		/// Include-side counterpart of IsCheckDeletedExcl, working against the "Deleted" header in
		/// Filters.
		/// </summary>
		public bool IsCheckDeletedIncl {
			get {
				return fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl;
			}
			set {
				if (fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl != value) {
					fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl = value;

					switch (CurrentTab) {
						case CreateMsiTabs.File:
							SetVisibility(true, true, false);

							if (ListViewIsChecked) {
								var header = Headers[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Deleted"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
						case CreateMsiTabs.Registry:
							SetVisibility(true, false, true);

							if (ListViewIsChecked) {
								var header = HeadersRegistry[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Deleted"));
								if (header != null) {
									header.IsChecked = value;
								}
							}
							break;
					}

					OnPropertyChanged("IsCheckDeletedIncl");
				}
			}
		}

		/// <summary>
		/// Only stored per tab and notified. It doesn't call SetVisibility or touch any filter
		/// header.
		/// </summary>
		public bool IsCheckExcludeVisibility {
			get {
				return fileRegTabsSettings[CurrentTab].IsCheckExcludeVisibility;
			}
			set {
				if (fileRegTabsSettings[CurrentTab].IsCheckExcludeVisibility != value) {
					fileRegTabsSettings[CurrentTab].IsCheckExcludeVisibility = value;

					OnPropertyChanged("IsCheckExcludeVisibility");
				}
			}
		}

		/// <summary>
		/// Replacing the collection raises PropertyChanged so the tree rebinds. Changing items in
		/// the existing collection relies on the collection's own change events instead.
		/// </summary>
		private DispatchedObservableCollection<TreeViewItemShortNew> tvItemsRegistry = new DispatchedObservableCollection<TreeViewItemShortNew>();
		public DispatchedObservableCollection<TreeViewItemShortNew> TvItemsRegistry {
			get {
				return tvItemsRegistry;
			}
			set {
				tvItemsRegistry = value;
				OnPropertyChanged("TvItemsRegistry");
			}
		}
		private DispatchedObservableCollection<TreeViewItemShortNew> tvItemsLocalDrives = new DispatchedObservableCollection<TreeViewItemShortNew>();
		public DispatchedObservableCollection<TreeViewItemShortNew> TvItemsLocalDrives {
			get {
				return tvItemsLocalDrives;
			}
			set {
				tvItemsLocalDrives = value;
				OnPropertyChanged("TvItemsLocalDrives");
			}
		}

		/// <summary>
		/// Backing lists for the file and registry list views. No public property in this class
		/// exposes them.
		/// </summary>
		private DispatchedObservableCollection<TreeViewItemShortNew> lvItemsLocalDrives = new DispatchedObservableCollection<TreeViewItemShortNew>();
		private DispatchedObservableCollection<TreeViewItemShortNew> lvItemsRegistry = new DispatchedObservableCollection<TreeViewItemShortNew>();

		public ICollectionView LvInclFileView {
			get {
				return lvInclFileView;
			}
			set {
				lvInclFileView = value;
				OnPropertyChanged("LvInclFileView");
			}
		}
		public ICollectionView LvExclFileView {
			get {
				return lvExclFileView;
			}
			set {
				lvExclFileView = value;
				OnPropertyChanged("LvExclFileView");
			}
		}

		private string sortProperty = string.Empty;
		/// <summary>
		/// Collection of file infos for recent projects, created empty and using the same
		/// dispatched collection type as the tree items.
		/// </summary>
		private DispatchedObservableCollection<ZlpFileInfo> recentProjects = new DispatchedObservableCollection<ZlpFileInfo>();

		private string previousDiffFileLocation;

		private string progressTime;
	}
}
