/*
 * Backs a form with two trees built from one diff: one shows what goes into the package and the
 * other shows what is left out, and the user can edit, move and inspect items between them. For
 * the File and Registry types, a DiffFile model is deserialized once and given per-node visibility
 * flags from the three state filters. TreeViewItemShort trees are then built from that model, and
 * moving an item relinks it into the other tree while updating its model node. For every other
 * type, the same diff file is loaded as an XmlDocument and each relevant element is stamped with
 * NodeId and NodeParentId. The trees are read from those attributes, and checking or expanding an
 * item writes incl or IsExpanded attributes back into the XML. Persist saves either the model or
 * the XML, pushes counts to the CreateMSI wrapper and closes the form.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
	#region Usings

	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Xml;
	using System.Xml.Linq;
	using BusinessLayer;
	using BusinessLayer.Common;
	using BusinessLayer.Common.Messaging;
	using BusinessLayer.Configurations;
	using BusinessLayer.DiffModel;
	using BusinessLayer.Snapshots.Snapshots;
	using BusinessLayer.TreeProcessing.ImportExport;
	using BusinessLayer.Utils;
	using Microsoft.Win32;
	using MSIGeneratorWPF.Utils;


	#endregion


	/// <summary>
	/// The view state for the include/exclude form; FormType must be set before FillTvItems,
	/// because it picks both the data source (model or XML) and the element names searched.
	/// </summary>
	public class IncExcFormNewWrapper : BasicWrapper
	{
		#region Fields

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Holds the diff file as XML for the non-model types; expansion and incl edits change this
		/// in-memory copy, and Persist writes it back to disk.
		/// </summary>
		private XmlDocument _xmlDocument;
		/// <summary>
		/// Holds the children of the section element for the current FormType; it is the starting
		/// point for id stamping, for saving expansion state and for the incl propagation walks.
		/// </summary>
		private XmlNodeList _root;
		/// <summary>
		/// A static counter for SetRootIds; FillTvItems resets it to 0 before stamping so that ids
		/// are sequential within one load.
		/// </summary>
		private static long _nodeIds;

		/// <summary>
		/// Loaded lazily by the first FillTvItems call and only read on the File and Registry
		/// paths; it stays null if loading fails, so the next call tries again.
		/// </summary>
		private DiffFile diffModel;

		private string _inclFigure;
		private string _exclFigure;

		/// <summary>
		/// Static, so every instance and the static Expand and SetExpanded helpers work on the same
		/// include collection.
		/// </summary>
		private static DispatchedObservableCollection<TreeViewItemShort> _tvItemsIncl;
		private static DispatchedObservableCollection<TreeViewItemShort> _tvItemsExcl;

		/// <summary>
		/// The current hit and the full hit list for FindInTree, so that repeated calls with the
		/// same text step through the matches.
		/// </summary>
		private TreeViewItemShort _foundItem;
		private List<TreeViewItemShort> _foundList;

		/// <summary>
		/// All three state filters start enabled, so added, changed and removed nodes are shown
		/// until the user clears a filter.
		/// </summary>
		private bool isCheckCreated = true;
		private bool isCheckUpdated = true;
		private bool isCheckDeleted = true;
		/// <summary>
		/// Together with _searchSource, tells FindInTree whether a call continues the previous
		/// search or starts a new one.
		/// </summary>
		private string _searchString = string.Empty;
		private string _searchSource = string.Empty;

		#endregion


		#region Public properties

		/// <summary>
		/// Picks the code path: File and Registry use the DiffFile model, and the remaining kinds
		/// read the XML directly.
		/// </summary>
		public DiffType FormType { get; set; }

		/// <summary>
		/// Filled with the localized section label in the XML branch of FillTvItems; it raises no
		/// change notification.
		/// </summary>
		public string IncludedText { get; set; }

		/// <summary>
		/// Text such as the INCL label followed by a count in parentheses, produced by NodesCount
		/// or NodesCountInModel.
		/// </summary>
		public string InclFigure
		{
			get { return _inclFigure; }
			set
			{
				_inclFigure = value;
				OnPropertyChanged(new PropertyChangedEventArgs("InclFigure"));
			}
		}

		public string ExclFigure
		{
			get { return _exclFigure; }
			set
			{
				_exclFigure = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ExclFigure"));
			}
		}

		/// <summary>
		/// The setter raises a change notice; code that writes _tvItemsIncl directly, as
		/// FillTvItems does, raises none.
		/// </summary>
		public DispatchedObservableCollection<TreeViewItemShort> TvItemsIncl
		{
			get { return _tvItemsIncl; }
			set
			{
				_tvItemsIncl = value;
				OnPropertyChanged(new PropertyChangedEventArgs("TvItemsIncl"));
			}
		}

		public DispatchedObservableCollection<TreeViewItemShort> TvItemsExcl
		{
			get
			{
				return _tvItemsExcl;
			}
			set
			{
				_tvItemsExcl = value;
				OnPropertyChanged(new PropertyChangedEventArgs("TvItemsExcl"));
			}
		}

		/// <summary>
		/// A real change rebuilds both trees under a wait cursor before notifying; setting the
		/// current value again does nothing.
		/// </summary>
		public bool IsCheckCreated
		{
			get { return isCheckCreated; }
			set
			{
				if (isCheckCreated != value)
				{
					isCheckCreated = value;
					using (new OverrideCursor(Cursors.Wait))
					{
						// fill all tree
						this.FillTvItems();
					}

					OnPropertyChanged(new PropertyChangedEventArgs("IsCheckCreated"));
				}
			}
		}

		/// <summary>
		/// Same pattern as IsCheckCreated: only a real change triggers FillTvItems and then the
		/// notification.
		/// </summary>
		public bool IsCheckUpdated
		{
			get { return isCheckUpdated; }
			set
			{
				if (isCheckUpdated != value)
				{
					isCheckUpdated = value;
					using (new OverrideCursor(Cursors.Wait))
					{
						// fill all tree
						this.FillTvItems();
					}

					OnPropertyChanged(new PropertyChangedEventArgs("IsCheckUpdated"));
				}
			}
		}

		/// <summary>
		/// Same pattern as IsCheckCreated, applied to the removed-state filter.
		/// </summary>
		public bool IsCheckDeleted
		{
			get { return isCheckDeleted; }
			set
			{
				if (isCheckDeleted != value)
				{
					isCheckDeleted = value;
					using (new OverrideCursor(Cursors.Wait))
					{
						// fill all tree
						this.FillTvItems();
					}

					OnPropertyChanged(new PropertyChangedEventArgs("IsCheckDeleted"));
				}
			}
		}

		/// <summary>
		/// False when no InstallationMonitoring wrapper is pooled; otherwise it mirrors that
		/// wrapper's flag.
		/// </summary>
		public bool IsSysTracer
		{
			get
			{
				var isiw = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
				return isiw != null && isiw.IsSysTracer;
			}
		}

		#endregion

		/// <summary>
		/// Builds the install-directory choices, with an empty entry first followed by the full
		/// paths of non-standard subdirectories, and returns the index to select. Without a current
		/// directory it returns 1 if any real entry exists, otherwise 0; with one it returns
		/// IndexOf, which is -1 when that directory is no longer offered. Example: subdirs A and B
		/// give the list "", A, B; null yields 1, B yields 2 and C yields -1. The list is appended
		/// to, not cleared.
		/// </summary>
		public static int FillInstallDirs(DiffFile file, ref List<string> installDirsList, string currentInstalldir = null)
		{
			if (installDirsList == null)
			{
				installDirsList = new List<string>();
			}

			var dirs = file.GetNonStandardSubdirs(2);
			// The empty entry always sits at index 0, which Persist selects when the previous
			// choice has disappeared.
			installDirsList.Add(string.Empty);
			installDirsList.AddRange(dirs.Select(dir => dir.FullPath));
			if (currentInstalldir == null)
			{
				return installDirsList.Count <= 1 ? 0 : 1;
			}

			return installDirsList.IndexOf(currentInstalldir);
		}

		/// <summary>
		/// Only the File and Registry forms have model flags to update; the other types keep their
		/// visibility in the XML and are left alone.
		/// </summary>
		public void SetVisibility()
		{
			switch (FormType)
			{
				case DiffType.File:
					foreach (var drive in this.diffModel.LocalDrives.Drives)
					{
						this.FileSystemVisible(drive);
					}
					break;
				case DiffType.Registry:
					foreach (var rootKey in this.diffModel.Registry.RootKeys)
					{
						this.RegistryVisibility(rootKey);
					}
					break;
			}
		}

		/// <summary>
		/// A key or value is visible in the include tree when it is included and its state matches
		/// an enabled filter, and in the exclude tree under the same test with Exclude. Since
		/// Included holds one value, a node is visible in at most one tree. A state other than
		/// Added, Changed or Removed gives false for both.
		/// </summary>
		public void RegistryVisibility(TRegKey key)
		{
			//include visibility
			if (IsCheckCreated && key.State == State.Added && key.Included == IncExcl.Include)
			{
				key.IsVisibleIncl = true;
			}
			else if (IsCheckUpdated && key.State == State.Changed && key.Included == IncExcl.Include)
			{
				key.IsVisibleIncl = true;
			}
			else if (IsCheckDeleted && key.State == State.Removed && key.Included == IncExcl.Include)
			{
				key.IsVisibleIncl = true;
			}
			else
			{
				key.IsVisibleIncl = false;
			}

			//exclude visibility
			if (IsCheckCreated && key.State == State.Added && key.Included == IncExcl.Exclude)
			{
				key.IsVisibleExcl = true;
			}
			else if (IsCheckUpdated && key.State == State.Changed && key.Included == IncExcl.Exclude)
			{
				key.IsVisibleExcl = true;
			}
			else if (IsCheckDeleted && key.State == State.Removed && key.Included == IncExcl.Exclude)
			{
				key.IsVisibleExcl = true;
			}
			else
			{
				key.IsVisibleExcl = false;
			}

			// Values get the same two tests as their key but have no children, so there is no
			// recursion here.
			foreach (var value in key.Values)
			{
				//include visibility
				if (IsCheckCreated && value.State == State.Added && value.Included == IncExcl.Include)
				{
					value.IsVisibleIncl = true;
				}
				else if (IsCheckUpdated && value.State == State.Changed && value.Included == IncExcl.Include)
				{
					value.IsVisibleIncl = true;
				}
				else if (IsCheckDeleted && value.State == State.Removed && value.Included == IncExcl.Include)
				{
					value.IsVisibleIncl = true;
				}
				else
				{
					value.IsVisibleIncl = false;
				}

				//exclude visibility
				if (IsCheckCreated && value.State == State.Added && value.Included == IncExcl.Exclude)
				{
					value.IsVisibleExcl = true;
				}
				else if (IsCheckUpdated && value.State == State.Changed && value.Included == IncExcl.Exclude)
				{
					value.IsVisibleExcl = true;
				}
				else if (IsCheckDeleted && value.State == State.Removed && value.Included == IncExcl.Exclude)
				{
					value.IsVisibleExcl = true;
				}
				else
				{
					value.IsVisibleExcl = false;
				}
			}

			// Recursion covers the whole key tree whatever the parent's own visibility, so a
			// hidden key can still have visible descendants.
			foreach (var subKey in key.SubKeys)
			{
				this.RegistryVisibility(subKey);
			}
		}

		/// <summary>
		/// Applies the same visibility rule as RegistryVisibility to a directory, then to its
		/// files, then recurses into each subdirectory.
		/// </summary>
		public void FileSystemVisible(TDirectory dir)
		{
			//include visibility
			if (IsCheckCreated && dir.State == State.Added && dir.Included == IncExcl.Include)
			{
				dir.IsVisibleIncl = true;
			}
			else if (IsCheckUpdated && dir.State == State.Changed && dir.Included == IncExcl.Include)
			{
				dir.IsVisibleIncl = true;
			}
			else if (IsCheckDeleted && dir.State == State.Removed && dir.Included == IncExcl.Include)
			{
				dir.IsVisibleIncl = true;
			}
			else
			{
				dir.IsVisibleIncl = false;
			}

			//exclude visibility
			if (IsCheckCreated && dir.State == State.Added && dir.Included == IncExcl.Exclude)
			{
				dir.IsVisibleExcl = true;
			}
			else if (IsCheckUpdated && dir.State == State.Changed && dir.Included == IncExcl.Exclude)
			{
				dir.IsVisibleExcl = true;
			}
			else if (IsCheckDeleted && dir.State == State.Removed && dir.Included == IncExcl.Exclude)
			{
				dir.IsVisibleExcl = true;
			}
			else
			{
				dir.IsVisibleExcl = false;
			}

			foreach (var file in dir.Files)
			{
				//include visibility
				if (IsCheckCreated && file.State == State.Added && file.Included == IncExcl.Include)
				{
					file.IsVisibleIncl = true;
				}
				else if (IsCheckUpdated && file.State == State.Changed && file.Included == IncExcl.Include)
				{
					file.IsVisibleIncl = true;
				}
				else if (IsCheckDeleted && file.State == State.Removed && file.Included == IncExcl.Include)
				{
					file.IsVisibleIncl = true;
				}
				else
				{
					file.IsVisibleIncl = false;
				}

				//exclude visibility
				if (IsCheckCreated && file.State == State.Added && file.Included == IncExcl.Exclude)
				{
					file.IsVisibleExcl = true;
				}
				else if (IsCheckUpdated && file.State == State.Changed && file.Included == IncExcl.Exclude)
				{
					file.IsVisibleExcl = true;
				}
				else if (IsCheckDeleted && file.State == State.Removed && file.Included == IncExcl.Exclude)
				{
					file.IsVisibleExcl = true;
				}
				else
				{
					file.IsVisibleExcl = false;
				}
			}

			foreach (var subDir in dir.SubDirectories)
			{
				this.FileSystemVisible(subDir);
			}
		}

		/// <summary>
		/// Loads the model once, then either rebuilds both trees from the model (File, Registry) or
		/// reloads and re-stamps the XML. An InvalidCastException from deserializing is logged and
		/// ends the call with the trees untouched; other load exceptions propagate to the caller.
		/// </summary>
		public void FillTvItems()
		{
			if (diffModel == null)
			{
				var tmpDiff = new DiffFile();
				var tser = new TSerializer<DiffFile>();

				try
				{
					// diffModel is assigned only after Load succeeds, so a failed load leaves it
					// null and the next call attempts the load again.
					tmpDiff = tser.Load(GeneralConfiguration.DiffFileLocation);
					diffModel = tmpDiff;
				}
				catch (InvalidCastException ex)
				{
					Log.ErrorFormat("Can not load file {0}. {1}", GeneralConfiguration.DiffFileLocation,
										   ex.Message);
					return;
				}
			}
			switch (FormType)
			{
				case DiffType.File:
				case DiffType.Registry:
					this.RefreshView();
					break;
				default:
					// Any failure in this XML branch is swallowed by the empty catch, leaving the
					// fields cleared below set to null and the counts unchanged.
					try
					{
						// get doc and nodes
						var typeText = string.Empty;
						// Cleared before loading, so a failed load shows empty trees rather than
						// data from an earlier load.
						_tvItemsIncl = null;
						_tvItemsExcl = null;

						_xmlDocument = new XmlDocument();
						// With no resolver, loading does not fetch external DTDs or entities.
						_xmlDocument.XmlResolver = null;
						_xmlDocument.Load(GeneralConfiguration.DiffFileLocation);

						// GetXmlNodeName also returns the localized section label through
						// typeText.
						XmlNodeList nodes = _xmlDocument.GetElementsByTagName(GetXmlNodeName(ref typeText));
						_root = nodes[0].ChildNodes;
						// Numbering restarts at 0 on each load; GetTreeViewItems reads the NodeId
						// and NodeParentId attributes, so stamping must come before building the
						// trees.
						_nodeIds = 0;
						SetRootIds(_root, 0);

						if (nodes.Count > 0)
						{
							// Both trees come from the same children; GetTreeViewItems filters
							// each one by the incl attribute.
							_tvItemsIncl = GetTreeViewItems(nodes[0].ChildNodes, ActionType.Inclusion);
							_tvItemsExcl = GetTreeViewItems(nodes[0].ChildNodes, ActionType.Exclusion);
						}

						// An unknown FormType yields an empty label, in which case IncludedText
						// keeps its previous value.
						if (!String.IsNullOrEmpty(typeText))
						{
							IncludedText = typeText;
						}

						NodesCount();
					}
					catch (Exception)
					{
					}
					break;
			}
		}

		/// <summary>
		/// Exclusion moves the item from the include tree to the exclude tree; any other action
		/// type moves it the other way.
		/// </summary>
		public void MoveItem(TreeViewItemShort item, ActionType actionType)
		{
			if (actionType == ActionType.Exclusion)
			{
				this.MoveItem(item, _tvItemsIncl, _tvItemsExcl, actionType);
			}
			else
			{
				this.MoveItem(item, _tvItemsExcl, _tvItemsIncl, actionType);
			}
		}

		/// <summary>
		/// The order matters: removal first, then the new action is applied to the item through
		/// SetIncludeForAll, then it is inserted by path. RemoveItemFromList does not clear
		/// item.Parent, and the insertion helpers walk that Parent chain to rebuild ancestors that
		/// are missing in the target tree.
		/// </summary>
		public void MoveItem(TreeViewItemShort item,
											DispatchedObservableCollection<TreeViewItemShort> firstList,
											DispatchedObservableCollection<TreeViewItemShort> secondList,
											ActionType actionType)
		{
			this.RemoveItemFromList(item, firstList);

			item.SetIncludeForAll(actionType);

			this.InsertItemInList(item, secondList);
		}

		/// <summary>
		/// Opens the item in Explorer or in the registry editor. For files, a missing directory is
		/// replaced by its nearest existing ancestor: for C:\a\b\c with only C:\a present, the loop
		/// tries C:\a\b, then C:\a, and stops there.
		/// </summary>
		public void JumpTo(TreeViewItemShort item)
		{
			string name, location;
			this.GetLocationAndName(item, out name, out location);

			Process p = new Process();
			switch (FormType)
			{
				case DiffType.File:
					if (!Directory.Exists(location))
					{
						// Stops at the drive root or when there is no parent, so the loop ends
						// even when no level exists.
						while (Directory.GetDirectoryRoot(location) != location && Directory.GetParent(location) != null)
						{
							location = Directory.GetParent(location).FullName;
							if (Directory.Exists(location))
							{
								break;
							}
						}
					}
					if (Directory.Exists(location))
					{
						p.StartInfo.FileName = "explorer.exe";
						// The file is selected only if it still exists in the resolved folder;
						// otherwise the folder itself is opened.
						if (name != string.Empty && File.Exists(location + "\\" + name))
						{
							p.StartInfo.Arguments = "/select," + location + "\\" + name;
						}
						else
						{
							p.StartInfo.Arguments = location;
						}
						p.Start();
						p.Close();
					}
					else
					{
						MessageBox.Show(Messages.GetText("DIRNOTEXIST"), Messages.GetText("WARNING"),
								MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}
					break;
				case DiffType.Registry:
					// Regedit opens at the key stored in its Lastkey value, so the target key is
					// written there and flushed before regedit is started.
					Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Regedit",
														"Lastkey", location, RegistryValueKind.String);
					Registry.CurrentUser.Flush();
					p.StartInfo.FileName = "regedit.exe";
					p.Start();
					p.Close();
					break;
			}
		}

		/// <summary>
		/// Values and files use their parent's path and their own name, with ".*" for an empty
		/// name; keys and dirs use their own path with an empty name. Other node names leave both
		/// strings empty. Example: file a.txt under C:, Temp gives location C:\Temp and name a.txt.
		/// </summary>
		public void GetLocationAndName(TreeViewItemShort item, out string name, out string location)
		{
			name = string.Empty;
			location = string.Empty;
			switch (item.NodeName)
			{
				case "value":
				case "file":
					{
						location = string.Join("\\", item.Parent.FullPathItems);
						name = string.IsNullOrEmpty(item.Name) ? ".*" : item.Name;
						break;
					}
				case "key":
				case "dir":
					{
						location = string.Join("\\", item.FullPathItems);
						name = string.Empty;
						break;
					}
			}
		}

		/// <summary>
		/// Returns the stream so that callers can chain several items into one export. A value is
		/// exported on its own and is skipped when checkAble is set; a key delegates to
		/// TRegKey.Export, which may return a different stream. For values and other node names,
		/// the passed-in stream comes back unchanged.
		/// </summary>
		public StreamWriter ExportRegistry(TreeViewItemShort item, string targetfile, IncExcl incexcl, StreamWriter filestream = null, bool checkAble = false)
		{
			var file = filestream;
			switch (item.NodeName)
			{
				case "value":
					{
						if (checkAble)
						{
							break;
						}
						var value = item.DiffFileNode as TRegValue;
						if (value != null)
						{
							value.Export(targetfile, null);
						}
						break;
					}
				case "key":
					{
						var key = item.DiffFileNode as TRegKey;
						if (key != null)
						{
							file = key.Export(targetfile, incexcl, filestream, checkAble);
						}
						break;
					}
			}
			return file;
		}

		/// <summary>
		/// Resets the overwrite state, parses the .reg file into a separate TRegistry, and for each
		/// root key moves a freshly built item into the include tree and adds the key to the model.
		/// Only the include tree is then rebuilt from the model.
		/// </summary>
		public void ImportRegistry(string regfilepath)
		{
			TRegKey.OverwriteReset();
			var tReg = new TRegistry();
			tReg.ImportRegFile(regfilepath);

			foreach (var rootKey in tReg.RootKeys)
			{
				var treeView = this.BuildRegistryTreeItem(rootKey, ActionType.Inclusion);
				this.MoveItem(treeView, ActionType.Inclusion);

				this.diffModel.Registry.AddKey(rootKey);
			}

			this.RefreshView(true, false);
		}

		/// <summary>
		/// SetVisibility runs even when both flags are false; counts are refreshed only when at
		/// least one tree was rebuilt. Other FormTypes rebuild nothing here.
		/// </summary>
		public void RefreshView(bool refreshIncl = true, bool refreshExcl = true)
		{
			SetVisibility();
			switch (FormType)
			{
				case DiffType.Registry:
					if (refreshIncl)
					{
						this.TvItemsIncl = GetRegistryTreeViewItemsFromModel(this.diffModel, ActionType.Inclusion);
					}
					if (refreshExcl)
					{
						this.TvItemsExcl = GetRegistryTreeViewItemsFromModel(this.diffModel, ActionType.Exclusion);
					}
					break;
				case DiffType.File:

					if (refreshIncl)
					{
						this.TvItemsIncl = GetFileTreeViewItemsFromModel(this.diffModel.LocalDrives.Drives,
																ActionType.Inclusion);
					}
					if (refreshExcl)
					{
						this.TvItemsExcl = GetFileTreeViewItemsFromModel(this.diffModel.LocalDrives.Drives,
																ActionType.Exclusion);
					}
					break;
			}

			if (refreshIncl || refreshExcl)
			{
				NodesCountInModel();
			}
		}

		/// <summary>
		/// Copies a file or a directory to the target, collecting copy failures in failedDrops. Up
		/// to 20 failures are listed one per line; more than that are reported as a count. Example:
		/// 3 failures give the heading followed by three lines starting with an asterisk, while 25
		/// failures give the heading, 25 and the FILES text.
		/// </summary>
		public void ExportFileSystem(TreeViewItemShort item, string target, IncExcl incexcl, bool checkAble = false)
		{
			var failedDrops = new ObservableCollection<KeyValuePair<TFile, string>>();
			Log.Info("Start files export");
			switch (item.NodeName)
			{
				case "file":
					{
						// With checkAble set, a single file is not copied; only the directory
						// branch passes the flag on.
						if (checkAble)
						{
							break;
						}
						var file = item.DiffFileNode as TFile;
						if (file != null)
						{
							file.CopyTo(target, true, failedDrops);
						}
						break;
					}
				case "dir":
					{
						var dir = item.DiffFileNode as TDirectory;
						if (dir != null)
						{
							dir.CopyTo(target, true, failedDrops, incexcl, checkAble);
						}
						break;
					}
			}
			// When nothing failed, the method shows no message and writes no warning.
			if (failedDrops.Count <= 0)
			{
				return;
			}

			string message;
			if (failedDrops.Count <= 20)
			{
				var mes = failedDrops.Select(err => err.Key.SourcePath);
				message = Messages.GetText("WAR_FAILEDCP") + ":\n" +
									"* " + string.Join("\n* ", mes.ToArray());
			}
			else
			{
				message = Messages.GetText("WAR_FAILEDCP") + ": " +
									failedDrops.Count.ToString(CultureInfo.InvariantCulture) + " " +
									Messages.GetText("FILES");
			}

			System.Windows.Forms.MessageBox.Show(message, Messages.GetText("WAR_FAILEDCP"),
				 System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

			Log.Warn(message);
		}

		/// <summary>
		/// Only a successful drive creation triggers a rebuild, and only of the include tree.
		/// </summary>
		public bool CreateDrive(char driveletter)
		{
			var ret = this.diffModel.LocalDrives.CreateDrive(driveletter);

			if (ret)
			{
				// refresh include tree
				this.RefreshView(true, false);
			}

			return ret;
		}

		/// <summary>
		/// A selected file resolves to its parent directory and a selected directory to itself; any
		/// other node, such as a registry item, makes the call do nothing.
		/// </summary>
		public void CreateFolder(TreeViewItemShort item, string name)
		{
			TDirectory parentDir;

			if (item.DiffFileNode is TFile)
			{
				parentDir = item.Parent.DiffFileNode as TDirectory;
			}
			else
			{
				parentDir = item.DiffFileNode as TDirectory;
			}

			if (parentDir == null)
			{
				return;
			}

			parentDir.AddDirectory(new TDirectory(name, parentDir));

			this.RefreshView(true, false);
		}

		/// <summary>
		/// resetOverwrite resets the shared TDirectory overwrite state once per user action;
		/// ImportDrive passes false so that one state covers all of its nested imports.
		/// </summary>
		public void ImportFile(TreeViewItemShort item, string[] filenames, bool resetOverwrite = true)
		{
			if (resetOverwrite)
			{
				TDirectory.OverwriteReset();
			}

			TDirectory parentDir;

			if (item.DiffFileNode is TFile)
			{
				parentDir = item.Parent.DiffFileNode as TDirectory;
			}
			else
			{
				parentDir = item.DiffFileNode as TDirectory;
			}

			if (parentDir == null)
			{
				return;
			}

			foreach (var filename in filenames)
			{
				parentDir.AddFile(new TFile(filename, parentDir));
			}

			this.RefreshView(true, false);
		}

		/// <summary>
		/// A path with no parent, such as D:\, is a drive root and goes through ImportDrive; any
		/// other path is added as a subdirectory of the resolved parent. Both trees are rebuilt
		/// afterward.
		/// </summary>
		public void ImportFolder(TreeViewItemShort item, string dirPath, bool resetOverwrite = true)
		{
			if (resetOverwrite)
			{
				TDirectory.OverwriteReset();
			}

			TDirectory parentDir;

			if (item.DiffFileNode is TFile)
			{
				parentDir = item.Parent.DiffFileNode as TDirectory;
			}
			else
			{
				parentDir = item.DiffFileNode as TDirectory;
			}

			if (parentDir == null)
			{
				return;
			}

			if (Directory.GetParent(dirPath) == null)
			{
				if (!this.ImportDrive(dirPath))
				{
					return;
				}
			}
			else
			{
				parentDir.AddDirectory(new TDirectory(dirPath, parentDir));
			}

			this.RefreshView();

		}

		/// <summary>
		/// Creates the drive in the model, whether or not that succeeds, and then finds its item by
		/// the path with trailing backslashes removed (D:\ becomes D:), first in the include tree
		/// and then in the exclude tree. It imports each subfolder and then the files at the root.
		/// Any exception, or not finding the drive item, returns false.
		/// </summary>
		public bool ImportDrive(string dirPath)
		{
			try
			{
				this.CreateDrive(dirPath[0]);

				var item = this.FindItemByPath(this.TvItemsIncl, new List<string>() { dirPath.TrimEnd("\\".ToCharArray()) });

				if (item == null)
				{
					item = this.FindItemByPath(this.TvItemsExcl, new List<string>() { dirPath.TrimEnd("\\".ToCharArray()) });
					if (item == null)
					{
						return false;
					}
				}

				// One reset for the whole drive; the nested calls pass false, and each of them
				// rebuilds the views itself.
				TDirectory.OverwriteReset();

				foreach (var itemDir in Directory.GetDirectories(dirPath))
				{
					this.ImportFolder(item, itemDir, false);
				}

				this.ImportFile(item, Directory.GetFiles(dirPath), false);
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Follows every segment except the last, matching names case-insensitively, and returns
		/// the deepest item found. Example: for C:, a, b, c in a tree holding only C:\a, it
		/// searches C:, a, b, fails at b and returns a. A single-segment path searches nothing and
		/// returns null; a null or empty path throws.
		/// </summary>
		public TreeViewItemShort FindNearestParentItemByPath(DispatchedObservableCollection<TreeViewItemShort> items, List<string> paths)
		{
			if (paths == null || paths.Count == 0)
			{
				throw new ArgumentException(Messages.GetText("INCLEXCL_PATH_WRONG_ARG"), "paths");
			}

			var foundItems = items;
			TreeViewItemShort lastItem = null;
			var searchedPaths = new List<string>();
			searchedPaths.AddRange(paths);

			searchedPaths.RemoveAt(searchedPaths.Count - 1);

			foreach (string path in searchedPaths)
			{
				if (foundItems == null)
				{
					return lastItem;
				}

				var foundItem = foundItems.FirstOrDefault(item => item.Name.Equals(path, StringComparison.InvariantCultureIgnoreCase));

				if (foundItem == null)
				{
					return lastItem;
				}

				lastItem = foundItem;
				foundItems = lastItem.Children;
			}

			return lastItem;
		}

		/// <summary>
		/// Returns the item for the full path when it exists. If the walk misses before the last
		/// segment, it returns the deepest match, or null when even the first segment misses. It
		/// also returns that item when it has no children. Only a miss on the last segment reaches
		/// the sibling choice below, which works among the last match's children, or among the top
		/// items when nothing matched.
		/// </summary>
		public TreeViewItemShort FindNearestItemByPath(IEnumerable<TreeViewItemShort> items, List<string> path, string nodeName)
		{
			if (path == null || path.Count == 0
					|| items == null || items.Count() == 0)
			{
				return null;
			}

			var foundItems = new List<TreeViewItemShort>(items);
			TreeViewItemShort lastItem = null;

			for (var i = 0; i < path.Count; i++)
			{
				var item = foundItems.FirstOrDefault(s => s.Name.ToLower() == path[i].ToLower());
				if (item != null)
				{
					lastItem = item;
					if (i == path.Count - 1)
					{
						return lastItem;
					}
					if (lastItem.Children != null)
					{
						foundItems = new List<TreeViewItemShort>(lastItem.Children);
					}
					else
					{
						return lastItem;
					}
				}
				else
				{
					// A miss on any segment but the last ends the search at the deepest match; a
					// miss on the last segment falls through to the sibling choice.
					if (i <= path.Count - 2)
					{
						return lastItem;
					}
					break;
				}
			}

			// An item with no children offers no siblings to choose from, so it is returned as is.
			if (lastItem != null && (lastItem.Children == null || lastItem.Children.Count == 0))
			{
				return lastItem;
			}

			string name;
			IEnumerable<TreeViewItemShort> searcheditems;
			if (lastItem == null)
			{
				name = path.First().ToLower();
				searcheditems = foundItems;
			}
			else
			{
				name = path.Last().ToLower();
				searcheditems = lastItem.Children;
			}

			// The siblings are taken to be sorted by name. It returns the first sibling of the
			// same node kind whose lowercase name is not below the target, or the last one when
			// the target sorts after all of them. If no sibling is of that kind, the first item is
			// returned.
			var siblings = searcheditems.Where(el => el.NodeName == nodeName);
			if (!siblings.Any())
			{
				return searcheditems.First();
			}
			// Example: for target soft among keys Alpha and Zeta, soft sorts after alpha but not
			// after zeta, so Zeta is returned; a target such as zz also returns Zeta, through the
			// last-sibling shortcut.
			if (String.CompareOrdinal(name, siblings.Last().Name.ToLower()) > 0)
			{
				return siblings.Last();
			}

			foreach (var sibling in siblings)
			{
				lastItem = sibling;
				if (String.CompareOrdinal(name, sibling.Name.ToLower()) <= 0)
				{
					return sibling;
				}
			}

			return lastItem;
		}

		/// <summary>
		/// Requires every segment to match a name at its level, ignoring case. It returns null on
		/// the first miss or when a level has no children, returns the item for the last segment
		/// otherwise, and throws on a null or empty path.
		/// </summary>
		public TreeViewItemShort FindItemByPath(DispatchedObservableCollection<TreeViewItemShort> items, List<string> paths)
		{
			if (paths == null || paths.Count == 0)
			{
				throw new ArgumentException(Messages.GetText("INCLEXCL_PATH_WRONG_ARG"), "paths");
			}

			var foundItems = items;
			TreeViewItemShort foundItemTV = null;

			foreach (string path in paths)
			{
				if (foundItems == null)
				{
					return null;
				}

				foundItemTV = foundItems.FirstOrDefault(item => item.Name.Equals(path, StringComparison.InvariantCultureIgnoreCase));

				if (foundItemTV == null)
				{
					return null;
				}

				foundItems = foundItemTV.Children;
			}

			return foundItemTV;
		}

		/// <summary>
		/// Builds a dir item and its children from the model, files first and then subdirectories,
		/// each filtered by IsValidAction and by the visibility flag for the tree. The Children
		/// collection is created only when the first child is added, so a directory with no shown
		/// children has null Children. The directory passed in is not filtered here; callers do
		/// that. State is shown as its byte value in text form.
		/// </summary>
		public TreeViewItemShort FillFileTreeView(TDirectory directory, ActionType actType)
		{
			var tvItem = new TreeViewItemShort("dir",
									directory.ID,
									directory.Name,
									string.Empty,
									actType,
									((byte)directory.State).ToString(CultureInfo.InvariantCulture),
									null, 0, 0, directory.IsExpanded)
			{ DiffFileNode = directory, IsChecked = directory.IsChecked };

			foreach (var file in directory.Files)
			{
				if (!this.IsValidAction(file, actType)) continue;
				if ((actType == ActionType.Inclusion && file.IsVisibleIncl) || (actType == ActionType.Exclusion && file.IsVisibleExcl))
				{
					if (tvItem.Children == null)
					{
						tvItem.Children = new DispatchedObservableCollection<TreeViewItemShort>();
					}

					var item = new TreeViewItemShort("file", file.ID, file.Name, string.Empty,
																		actType,
																		((byte)file.State).ToString(CultureInfo.InvariantCulture),
																		null, 0, 0, false)
					{ DiffFileNode = file, Parent = tvItem, IsChecked = file.IsChecked };
					tvItem.Children.Add(item);
				}
			}

			foreach (var subDirectory in directory.SubDirectories)
			{
				if (!this.IsValidAction(subDirectory, actType)) continue;
				if ((actType == ActionType.Inclusion && !subDirectory.IsVisibleIncl) || (actType == ActionType.Exclusion && !subDirectory.IsVisibleExcl))
				{
					continue;
				}
				if (tvItem.Children == null)
				{
					tvItem.Children = new DispatchedObservableCollection<TreeViewItemShort>();
				}

				// Recursion returns the subtree and the parent link is set afterward, because
				// FillFileTreeView leaves Parent unset on the item it returns.
				var item = this.FillFileTreeView(subDirectory, actType);
				item.Parent = tvItem;
				tvItem.Children.Add(item);
			}

			return tvItem;
		}

		#region Private Methods

		/// <summary>
		/// A child is removed from its parent's Children and a top-level item from the list; Parent
		/// is kept so the item can be placed by path afterward.
		/// </summary>
		private void RemoveItemFromList(TreeViewItemShort item,
										DispatchedObservableCollection<TreeViewItemShort> sourceList)
		{
			if (item.HasParent)
			{
				item.Parent.Children.Remove(item);
			}
			else
			{
				sourceList.Remove(item);
			}
		}

		/// <summary>
		/// Three cases in turn: an item with the same full path already exists, in which case the
		/// moved item's content is merged into it; an ancestor exists, in which case the item is
		/// attached under it with any missing levels built in between; or nothing matches, in which
		/// case the item's whole ancestry is rebuilt from the top of the list. The target is
		/// expanded in each case so that the moved item is visible.
		/// </summary>
		private void InsertItemInList(TreeViewItemShort item,
										  DispatchedObservableCollection<TreeViewItemShort> destinationList)
		{
			var destinationParent = this.FindItemByPath(destinationList, item.FullPathItems);

			if (destinationParent != null)
			{
				this.MergeItems(item, destinationParent);

				destinationParent.SetExpandedForParent(true);
			}
			else
			{
				var destinationClosestParent = this.FindNearestParentItemByPath(destinationList, item.FullPathItems);
				if (destinationClosestParent != null)
				{
					destinationClosestParent.SetExpandedForParent(true);
					this.InsertItemInItem(item, destinationClosestParent);
				}
				else
				{
					this.InsertWithMissingItems(item, destinationList);
				}
			}
		}

		/// <summary>
		/// Copies the action onto the existing item, then merges the children, matching names
		/// case-insensitively, recursing on matches and moving unmatched children over. The emptied
		/// source is then discarded by clearing its Children and DiffFileNode. Example: moving dir
		/// a holding x into a tree where a holds y leaves a with y and x.
		/// </summary>
		private void MergeItems(TreeViewItemShort sourceItem, TreeViewItemShort destinationItem)
		{
			destinationItem.Incl = sourceItem.Incl;
			sourceItem.Parent = null;

			if (sourceItem.Children == null || sourceItem.Children.Count == 0)
			{
				return;
			}

			foreach (var sourceSubItem in sourceItem.Children)
			{
				TreeViewItemShort destSubItemMatch = null;
				if (destinationItem.Children != null && destinationItem.Children.Count > 0)
				{
					destSubItemMatch = destinationItem.Children.FirstOrDefault(destSubItem => destSubItem.Name.Equals(sourceSubItem.Name, StringComparison.InvariantCultureIgnoreCase));
				}
				else
				{
					destinationItem.Children = new DispatchedObservableCollection<TreeViewItemShort>();
				}

				if (destSubItemMatch != null)
				{
					this.MergeItems(sourceSubItem, destSubItemMatch);
				}
				else
				{
					destinationItem.Children.Add(sourceSubItem);
					sourceSubItem.Parent = destinationItem;
				}
			}

			sourceItem.Children = null;
			sourceItem.DiffFileNode = null;
		}

		private void InsertItemInItem(TreeViewItemShort source, TreeViewItemShort destination)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}

			if (destination.Children == null)
			{
				destination.Children = new DispatchedObservableCollection<TreeViewItemShort>();
			}

			// A path exactly one segment longer means a direct child; for example, a destination
			// C: and a source C:, a can be attached directly.
			if (destination.FullPathItems.Count == source.FullPathItems.Count - 1)
			{
				destination.Children.Add(source);
				source.Parent = destination;

				return;
			}

			this.InsertWithMissingItems(source, destination);
		}

		/// <summary>
		/// itemsDiff is the number of absent levels between the destination and the source.
		/// Example: source C:, a, b, f.txt (4 segments) under destination C: (1 segment) gives 4 -
		/// 1 - 1 = 2, so copies of a and b are built, a is attached to C:, and f.txt goes under b.
		/// BuildMissingItemsTree throws when this is below 1.
		/// </summary>
		private void InsertWithMissingItems(TreeViewItemShort source, TreeViewItemShort destination)
		{
			var itemsDiff = source.FullPathItems.Count - destination.FullPathItems.Count - 1;
			TreeViewItemShort missingElementsLast, missingElementsRoot;
			this.BuildMissingItemsTree(source, itemsDiff, out missingElementsLast, out missingElementsRoot);

			missingElementsLast.SetExpandedForParent(true);
			destination.Children.Add(missingElementsRoot);
			if (missingElementsRoot != null)
			{
				missingElementsRoot.Parent = destination;
			}

			source.Parent = missingElementsLast;
			missingElementsLast.Children.Add(source);
		}

		/// <summary>
		/// Used when no part of the item's path exists in the target list. It copies the topmost
		/// ancestor as a new root and then either attaches the item directly (depth 2) or fills the
		/// remaining levels through the overload above. A top-level item (depth 1) is added to the
		/// list as is.
		/// </summary>
		private void InsertWithMissingItems(TreeViewItemShort source,
											DispatchedObservableCollection<TreeViewItemShort> desinationList)
		{
			var ancestor = source;
			while (ancestor.HasParent)
			{
				ancestor = ancestor.Parent;
			}

			if (source.FullPathItems.Count == 1)
			{
				desinationList.Add(source);

				return;
			}

			// The copy shares the ancestor's DiffFileNode; in the include tree it is marked
			// Inclusion, otherwise it keeps the ancestor's action.
			var treeViewItem = new TreeViewItemShort(ancestor.NodeName,
										ancestor.Id,
										ancestor.Name,
										ancestor.Value,
										(source.Incl == ActionType.Inclusion) ? ActionType.Inclusion : ancestor.Incl,
										ancestor.Act,
										new DispatchedObservableCollection<TreeViewItemShort>(),
										0, 0, ancestor.IsExpanded)
			{ DiffFileNode = ancestor.DiffFileNode };
			if (source.Incl == ActionType.Inclusion)
			{
				// Because the model node is shared, this marks the model node itself as included,
				// not only the display copy.
				treeViewItem.DiffFileNode.IsIncluded = true;
			}

			desinationList.Add(treeViewItem);

			if (source.FullPathItems.Count == 2)
			{
				treeViewItem.Children.Add(source);
				source.Parent = treeViewItem;

				return;
			}

			this.InsertWithMissingItems(source, treeViewItem);
		}

		/// <summary>
		/// Copies diffNum ancestors, walking upward from source.Parent, and chains each earlier
		/// copy under the next one. The first copy, closest to the source, becomes
		/// missingElementsLast and the final one becomes missingElementsRoot. Each copy is marked
		/// Inclusion and sets IsIncluded on its shared model node, whichever way the move goes.
		/// Example: with diffNum 2 and parents b then a, it creates b' and then a' holding b'.
		/// </summary>
		private void BuildMissingItemsTree(TreeViewItemShort source, int diffNum, out TreeViewItemShort missingElementsLast,
			out TreeViewItemShort missingElementsRoot)
		{
			if (diffNum < 1)
			{
				throw new ArgumentException(Messages.GetText("INCLEXCL_DIFFNUM_WRONG_ARG"), "diffNum");
			}

			var item = source.Parent;
			TreeViewItemShort lastMissingItem = null;

			missingElementsLast = null;
			missingElementsRoot = null;

			for (var i = 0; i < diffNum; i++)
			{
				var missingItem = new TreeViewItemShort(item.NodeName, item.Id, item.Name, item.Value,
										(ActionType.Inclusion), item.Act,
										new DispatchedObservableCollection<TreeViewItemShort>(), 0, 0, item.IsExpanded)
				{ DiffFileNode = item.DiffFileNode };
				missingItem.DiffFileNode.IsIncluded = true;
				if (lastMissingItem != null)
				{
					lastMissingItem.Parent = missingItem;
					missingItem.Children.Add(lastMissingItem);
				}

				if (i == 0)
				{
					missingElementsLast = missingItem;
				}

				if (i == diffNum - 1)
				{
					missingElementsRoot = missingItem;
				}

				lastMissingItem = missingItem;
				item = item.Parent;
			}
		}

		/// <summary>
		/// Filters the drives the same way FillFileTreeView filters children, then builds one
		/// subtree per shown drive.
		/// </summary>
		private DispatchedObservableCollection<TreeViewItemShort> GetFileTreeViewItemsFromModel(IEnumerable<TDirectory> dirs, ActionType actionType)
		{
			var treeViewItems = new DispatchedObservableCollection<TreeViewItemShort>();
			foreach (var dir in dirs)
			{
				if (!this.IsValidAction(dir, actionType)) continue;
				if ((actionType == ActionType.Inclusion && !dir.IsVisibleIncl) || (actionType == ActionType.Exclusion && !dir.IsVisibleExcl))
				{
					continue;
				}

				treeViewItems.Add(this.FillFileTreeView(dir, actionType));
			}

			return treeViewItems;
		}

		/// <summary>
		/// Throws on a null diff; returns an empty collection when the registry has no root keys.
		/// </summary>
		private DispatchedObservableCollection<TreeViewItemShort> GetRegistryTreeViewItemsFromModel(DiffFile diff, ActionType actionType)
		{
			var treeViewItems = new DispatchedObservableCollection<TreeViewItemShort>();
			if (diff == null)
			{
				throw new ArgumentNullException("diff");
			}
			if (diff.Registry == null || diff.Registry.RootKeys == null || diff.Registry.RootKeys.Count == 0)
			{
				return treeViewItems;
			}

			foreach (var rootKey in diff.Registry.RootKeys)
			{
				if (!this.IsValidAction(rootKey, actionType)) continue;
				if ((actionType == ActionType.Inclusion && !rootKey.IsVisibleIncl) || (actionType == ActionType.Exclusion && !rootKey.IsVisibleExcl))
				{
					continue;
				}

				var item = this.BuildRegistryTreeItem(rootKey, actionType);
				treeViewItems.Add(item);
			}

			return treeViewItems;
		}

		/// <summary>
		/// Values come before subkeys, and each value item gets its display text from
		/// GetRegistryValue. As with files, Children stays null until a child passes both filters.
		/// </summary>
		private TreeViewItemShort BuildRegistryTreeItem(TRegKey registryKey, ActionType actionType)
		{
			var item = new TreeViewItemShort(registryKey, actionType);

			if (registryKey.Values != null && registryKey.Values.Count > 0)
			{
				foreach (var value in registryKey.Values)
				{
					if (!this.IsValidAction(value, actionType)) continue;
					if ((actionType == ActionType.Inclusion && !value.IsVisibleIncl) || (actionType == ActionType.Exclusion && !value.IsVisibleExcl))
					{
						continue;
					}

					if (item.Children == null)
					{
						item.Children = new DispatchedObservableCollection<TreeViewItemShort>();
					}

					var valueItem = new TreeViewItemShort(value, actionType) { Value = this.GetRegistryValue(value), Parent = item };

					item.Children.Add(valueItem);
				}
			}
			if (registryKey.SubKeys != null && registryKey.SubKeys.Count > 0)
			{
				foreach (var subKey in registryKey.SubKeys)
				{
					if (!this.IsValidAction(subKey, actionType)) continue;
					if ((actionType == ActionType.Inclusion && !subKey.IsVisibleIncl) || (actionType == ActionType.Exclusion && !subKey.IsVisibleExcl))
					{
						continue;
					}

					if (item.Children == null)
					{
						item.Children = new DispatchedObservableCollection<TreeViewItemShort>();
					}

					var keyItem = this.BuildRegistryTreeItem(subKey, actionType);
					keyItem.Parent = item;
					item.Children.Add(keyItem);
				}
			}

			return item;
		}

		/// <summary>
		/// The include tree accepts only included nodes. The exclude tree accepts excluded nodes,
		/// and also accepts included keys and directories whose HasExcluded is true, so that they
		/// can appear as containers. Example: an included file fails for Exclusion, while an
		/// included dir with HasExcluded passes.
		/// </summary>
		private bool IsValidAction(TNode node, ActionType actionType)
		{
			if (actionType == ActionType.Exclusion && node.IsIncluded)
			{
				if (node is TRegKey)
				{
					var key = node as TRegKey;
					if (key.HasExcluded)
					{
						return true;
					}
				}
				if (node is TDirectory)
				{
					var dir = node as TDirectory;
					if (dir.HasExcluded)
					{
						return true;
					}
				}

				return false;
			}
			if (actionType == ActionType.Inclusion && !node.IsIncluded)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Changed gives " :: old :: new", or just " :: new" when there is no old text. Appended
		/// shows the appended text with [~] at its end for StringAppendedToBegin or at its start
		/// for StringAppendedToEnd, adding the marker only if it is not already there. Other states
		/// give " :: text". Example: old 1 and new 2 give " :: 1 :: 2"; appended x with
		/// StringAppendedToBegin gives " :: x[~]".
		/// </summary>
		private string GetRegistryValue(TRegValue value)
		{
			string valueDisplay;
			if (value.State == State.Changed)
			{
				valueDisplay = !String.IsNullOrEmpty(value.OldText) ? " :: " + value.OldText : string.Empty;
				valueDisplay += " :: " + value.Text;
			}
			else if (value.State == State.Appended)
			{
				valueDisplay = value.AppendedText;
				if (value.AppendType == RegistryAppendType.StringAppendedToBegin)
				{
					if (!valueDisplay.EndsWith("[~]"))
					{
						valueDisplay += "[~]";
					}
				}
				else if (value.AppendType == RegistryAppendType.StringAppendedToEnd)
				{
					if (!valueDisplay.StartsWith("[~]"))
					{
						valueDisplay = "[~]" + valueDisplay;
					}
				}
				valueDisplay = " :: " + valueDisplay;
			}
			else
			{
				valueDisplay = " :: " + value.Text;
			}

			// A result that is only the separator means the text was empty, so nothing is shown.
			if (valueDisplay.Length == " :: ".Length)
			{
				valueDisplay = string.Empty;
			}

			return valueDisplay;
		}

		/// <summary>
		/// Gives ids in depth-first pre-order using the static counter; an element whose name is
		/// not listed is skipped together with its whole subtree. Top-level elements get
		/// NodeParentId 0, the same number as the first element's NodeId. Example: key K holding
		/// value V and subkey S gives K id 0, V id 1 and S id 2, each child with parent 0.
		/// </summary>
		private static void SetRootIds(XmlNodeList nodes, long nodeParentId)
		{
			foreach (XmlNode node in nodes)
			{
				var nodeName = node.Name.ToLower();
				if (!(nodeName == "dir" || nodeName == "key" || nodeName == "netadapter"
						|| nodeName == "drive" || nodeName == "printer" || nodeName == "netconnection"
						|| nodeName == "printer_driver" || nodeName == "service"
						|| nodeName == "value" || nodeName == "var" || nodeName == "file"
						|| nodeName == "machine" || nodeName == "user")) continue;
				var nde = (XmlElement)node;
				// The id is captured before the increment, so the children receive this element's
				// own id as their parent id.
				var nodeId = _nodeIds;
				nde.SetAttribute("NodeId", _nodeIds.ToString());
				nde.SetAttribute("NodeParentId", nodeParentId.ToString());
				_nodeIds++;

				if (node.ChildNodes.Count > 0)
				{
					SetRootIds(node.ChildNodes, nodeId);
				}
			}
		}

		/// <summary>
		/// Maps FormType to the section element name and, through the ref parameter, its localized
		/// label; any other type returns an empty name and leaves the label untouched.
		/// </summary>
		private string GetXmlNodeName(ref string type)
		{
			var xmlNodeName = "";
			switch (FormType)
			{
				case DiffType.File:
					xmlNodeName = "localdrives";
					type = Messages.GetText("DIRS_FILES");
					break;
				case DiffType.Registry:
					xmlNodeName = "registry";
					type = Messages.GetText("REGISTRY");
					break;
				case DiffType.EnvVar:
					xmlNodeName = "env_vars";
					type = Messages.GetText("ENVS");
					break;
				case DiffType.NetworkDrive:
					xmlNodeName = "mappedNetworkDrives";
					type = Messages.GetText("NET_DRIVES");
					break;
				case DiffType.Service:
					xmlNodeName = "services";
					type = Messages.GetText("SERVICES");
					break;
				case DiffType.Printer:
					xmlNodeName = "printers";
					type = Messages.GetText("PRINTERS");
					break;
				case DiffType.NetworkCon:
					xmlNodeName = "networkConnectionsAndAdapters";
					type = Messages.GetText("NET_CONNS");
					break;
			}

			return xmlNodeName;
		}

		/// <summary>
		/// crea DispatchedObservableCollection<TreeViewItemShort> pentru un set de noduri xml
		/// </summary>
		/// <param name="nodes">setul de noduri</param>
		/// <param name="actionType">includere/excludere</param>
		/// <returns></returns>
		private static DispatchedObservableCollection<TreeViewItemShort> GetTreeViewItems(XmlNodeList nodes, ActionType actionType)
		{
			// Builds one level of items from XML children and recurses for keys, dirs, user and
			// machine; each item carries the stamped NodeId and NodeParentId.
			var treeViewItems = new DispatchedObservableCollection<TreeViewItemShort>();
			//itereaza doar pentru nodurile care au atributul id completat
			var orderedNodes = nodes.Cast<XmlNode>().Where(node => node.Attributes["id"] != null).OrderByDescending(node => node.Name).ThenBy(node => node.Attributes["id"].Value);
			if (orderedNodes.Count() == 0)
			{
				orderedNodes = nodes.Cast<XmlNode>().OrderByDescending(node => node.Name);
			}

			foreach (var element in orderedNodes)
			{
				var nodeName = element.Name.ToLower();
				// An element without incl counts as belonging to the tree being built.
				var incl = element.Attributes["incl"] != null
						? (ActionType)Convert.ToInt32(element.Attributes["incl"].Value)
						: actionType;
				// The include tree drops excluded elements and, with them, their whole subtree.
				if (actionType == ActionType.Inclusion && incl == ActionType.Exclusion)
					continue;
				// An included element enters the exclude tree only if its inner markup contains
				// incl="0", the value SetInclExcl writes for an action coming from Excl; this is a
				// plain text match on the serialized descendants.
				if (actionType == ActionType.Exclusion && incl == ActionType.Inclusion)
				{
					var xml = element.InnerXml;
					const string checkString = "incl" + "=" + "\"" + "0" + "\"";
					if (!xml.Contains(checkString))
					{
						continue;
					}
				}
				// Reading these attributes requires SetRootIds to have run on this XML first.
				var nodeId = Convert.ToInt32(element.Attributes["NodeId"].Value);
				var nodeParentId = Convert.ToInt32(element.Attributes["NodeParentId"].Value);
				// Any IsExpanded value other than "0" counts as expanded; a missing attribute
				// counts as collapsed.
				var isExpanded = element.Attributes["IsExpanded"] != null &&
									 !element.Attributes["IsExpanded"].Value.Equals("0");

				switch (nodeName)
				{
					case "key":
					case "dir":
						{
							treeViewItems.Add(new TreeViewItemShort(element.Name,
											 element.Attributes["id"].Value,
											element.Attributes["path"].Value,
											"",
											incl,
											element.Attributes["si"].Value,
											GetTreeViewItems(element.ChildNodes, actionType), nodeId, nodeParentId,
											isExpanded));
							break;
						}
					case "drive":
						{
							// Shows the drive's location after a separator when that attribute
							// exists.
							var location = element.Attributes["location"] != null
														? "  :: " + element.Attributes["location"].Value
														: "";
							treeViewItems.Add(new TreeViewItemShort(element.Name,
												 element.Attributes["id"].Value,
												element.Attributes["name"].Value,
												location,
												incl,
												element.Attributes["si"].Value,
												null, nodeId, nodeParentId,
												isExpanded));
							break;
						}
					case "netadapter":
					case "netconnection":
					case "printer":
					case "printer_driver":
						{
							// For connections and adapters, joins whichever of mac, serviceName
							// and productName exist with " - ", but only when mac or productName
							// is present. Example: mac AA and productName P give "  :: AA - P";
							// serviceName alone gives nothing. Printers and printer drivers always
							// get an empty detail text.
							var location =
								(nodeName == "netconnection" || nodeName == "netadapter")
									? ((element.Attributes["mac"] != null || element.Attributes["productName"] != null)
											? "  :: " +
												(element.Attributes["mac"] != null ? element.Attributes["mac"].Value : "") +
												((element.Attributes["mac"] != null && (element.Attributes["serviceName"] != null || element.Attributes["productName"] != null)) ? " - " : "") +
												(element.Attributes["serviceName"] != null ? element.Attributes["serviceName"].Value : "") +
												((element.Attributes["serviceName"] != null && element.Attributes["productName"] != null) ? " - " : "") +
												(element.Attributes["productName"] != null ? element.Attributes["productName"].Value : "")
											: "")
									: "";
							treeViewItems.Add(new TreeViewItemShort(element.Name,
												 element.Attributes["id"].Value,
												element.Attributes["name"].Value,
												location,
												incl,
												element.Attributes["si"].Value,
												null, nodeId, nodeParentId,
												isExpanded));
							break;
						}
					case "service":
						{
							// The description is shown only when it is non-empty.
							var location = (element.Attributes["description"] != null &&
													!string.IsNullOrEmpty(element.Attributes["description"].Value) ?
													"  :: " + element.Attributes["description"].Value : "");
							treeViewItems.Add(new TreeViewItemShort(element.Name,
												 element.Attributes["id"].Value,
												element.Attributes["name"].Value,
												location,
												incl,
												element.Attributes["si"].Value,
												null, nodeId, nodeParentId,
												isExpanded));
							break;
						}
					case "var":
						{
							// For a non-empty var, maps the element's si to the si of the case to
							// display: 3 becomes 2, 4 stays 4, and anything else becomes 1. The
							// matching case's text is shown, or the whole inner text when none
							// matches, with CDATA markers removed. Example: an element with si 3
							// shows its case whose si is 2.
							var res = "";
							if (!string.IsNullOrEmpty(element.InnerText))
							{
								var xElement = XDocument.Parse(element.OuterXml);
								var siAttribute = xElement.Root.Attribute("si").Value;

								var si = siAttribute == "3" ? "2" : (siAttribute == "4" ? "4" : "1");

								var match = xElement.Root.Elements("case").FirstOrDefault(cv => cv.Attribute("si") != null && cv.Attribute("si").Value.CompareTo(si) == 0);
								res =
									"  :: " +

									(match != null ? match.Value.Trim().Replace("<![CDATA[", "").Replace("]]>", "")
													: element.InnerText.Replace("<![CDATA[", "").Replace("]]>", ""));
							}

							treeViewItems.Add(new TreeViewItemShort(element.Name,
												 element.Attributes["id"].Value,
												element.Attributes["name"].Value,
												res,
												incl,
												element.Attributes["si"].Value,
												null, nodeId, nodeParentId,
												isExpanded));
							break;
						}
					case "value":
						{
							// Any exception while formatting is swallowed, so the value item is
							// still added, just with empty detail text.
							var res = "";
							try
							{
								if (!string.IsNullOrEmpty(element.InnerText))
								{
									if (element.HasChildNodes)
									{
										//we have something like 
										//<value    name="log_salvare_automata20100319_SGBD_ORACLE" type="7"  enc="0">.
										//  			<root>
										//				  <appended>4cd kdlal alsda as  23 32 32 1 2 2323 4cd  fff              dd3s232 3 3 3ff </appended>
										//				  <origin>4cd</origin>
										//			  </root>
										//		  </value>				
										var xElement = XDocument.Parse(element.OuterXml);
										var encodeAttribute = xElement.Root.Attribute("enc");
										var siAttribute = xElement.Root.Attribute("si");
										var typeAttribute = xElement.Root.Attribute("type");

										// enc 1 means that FormatRegistryRawValue decodes the text
										// from Base64; a missing type attribute defaults to 7.
										var encVal = (encodeAttribute != null && encodeAttribute.Value == "1");

										var typeAttrVal = typeAttribute != null ? typeAttribute.Value : "7";

										if (xElement.Root.HasElements)
										{
											// For si 4 with child elements, shows the appended
											// element's text, or the whole value without it. An
											// app attribute of 2 prefixes [~] and 1 suffixes it,
											// and a doubled marker is collapsed. Example: text abc
											// with app 1 gives "  :: abc[~]" and with app 2 gives
											// "[~]  :: abc". A non-numeric app falls back to the
											// text without any marker.
											if (siAttribute != null && siAttribute.Value.CompareTo("4") == 0)
											{
												var appTypeAttribute = xElement.Root.Attribute("app");
												var appendedRoot =
														xElement.Root.Elements("appended").FirstOrDefault();
												var appendedtext = appendedRoot == null
															? xElement.Root.Value
															: appendedRoot.Value;
												var s =
														"  :: " + FormatRegistryRawValue(appendedtext,
																					 encVal,
																					 typeAttrVal);
												if (appTypeAttribute != null)
												{
													try
													{
														var appendType = Convert.ToInt16(appTypeAttribute.Value);
														res =
																((appendType == 2) ? "[~]" : "")
																+ s + ((appendType == 1) ? "[~]" : "");
														res = res.Replace("[~][~]", "[~]");
													}
													catch (Exception)
													{
														res = s;
													}
												}
												else
												{
													res = s;
												}
											}
											else if (siAttribute != null && siAttribute.Value.CompareTo("3") == 0)
											{
												var orig = xElement.Root.Element("origin").Value;
												res += "  :: " + FormatRegistryRawValue(orig, encVal,
																					 typeAttrVal);

												var modified = xElement.Root.Value.Remove(xElement.Root.Value.Length
																						- orig.Length);
												res += "  :: " + FormatRegistryRawValue(modified, encVal,
																					 typeAttrVal);
											}
											else
											{
												res = "  :: " + FormatRegistryRawValue(xElement.Root.Value, encVal,
																					typeAttrVal);
											}
										}
										else
										{
											res = "  :: " + FormatRegistryRawValue(xElement.Root.Value, encVal,
																					typeAttrVal);
										}
									}
									else
									{
										res = "  :: " + FormatRegistryRawValue(element.InnerText,
																					 element.Attributes["enc"] != null &&
																					 element.Attributes["enc"].Value == "1",
																					element.Attributes["type"] != null
																					? element.Attributes["type"].Value
																					: "7");
									}
								}
							}
							catch (Exception)
							{
							}
							treeViewItems.Add(new TreeViewItemShort(element.Name,
												 element.Attributes["id"].Value,
												element.Attributes["name"].Value,
												res,
												incl,
												element.Attributes["si"].Value,
												null, nodeId, nodeParentId,
												isExpanded));
							break;
						}
					case "file":
						{
							treeViewItems.Add(new TreeViewItemShort(element.Name,
												  element.Attributes["id"].Value,
												element.Attributes["name"].Value,
												"",
												incl,
												element.Attributes["si"].Value,
												null, nodeId, nodeParentId,
												isExpanded));
							break;
						}
					case "user":
					case "machine":
						{
							// A user or machine group is shown only if some var beneath it has
							// incl matching the tree being built ("0" for exclusion, "1" for
							// inclusion); otherwise the whole group is left out.
							var authol = actionType == ActionType.Exclusion ? "0" : "1";
							if (element.SelectNodes(".//var[@incl='" + authol + "']").Count > 0)
							{
								treeViewItems.Add(new TreeViewItemShort(element.Name, incl, GetTreeViewItems(element.ChildNodes, actionType), nodeId, nodeParentId,
														isExpanded));
							}
							break;
						}
				}
			}
			return treeViewItems;
		}

		/// <summary>
		/// Read once, when the type is initialized, so these texts keep the language that was
		/// active then.
		/// </summary>
		private static readonly string _regBinary = Messages.GetText("INCLEXCL_REGBINARY");
		private static readonly string _regWrongValue = Messages.GetText("INCLEXCL_REGWRONG");
		/// <summary>
		/// Type 3 always shows the binary placeholder, and type 4 with encoding shows the
		/// wrong-value text. Anything else is returned raw, or decoded from Base64 as UTF-16,
		/// falling back to the wrong-value text when decoding fails. Example: encoded YQBiAA==
		/// decodes to ab.
		/// </summary>
		private static string FormatRegistryRawValue(string regVal, bool isEncoded, string type)
		{
			string ret;

			if (type.CompareTo("3") == 0)	//binary
			{
				ret = _regBinary;
			}
			else if (type.CompareTo("4") == 0 && isEncoded)
			{
				ret = _regWrongValue;
			}
			else
			{
				try
				{
					ret = !isEncoded ? regVal :
						 Encoding.Unicode.GetString(Convert.FromBase64String(regVal));
				}
				catch
				{
					ret = _regWrongValue;
				}
			}
			return ret;
		}

		/// <summary>
		/// se apeleaza atunci cand se expandeaza sau se contracteaza un nod, si seteaza varibilele NodeExpanded din ambele treeview-uri
		/// </summary>
		/// <param name="value">se seteaza daca nodul factic se exapndeaza </param>
		/// <param name="nodeid">nodul pe care se face actiunea</param>
		/// <param name="obj">in ce tree view s-a facut actiunea</param>
		public void SetIsExpanded(bool value, long nodeid, string obj)
		{
			// The tree that raised the event already shows the new state, so only the other tree
			// is updated; the XML is then updated for any obj value, including unknown ones.
			switch (obj)
			{
				case "Incl":
					SetExpanded(this.TvItemsExcl, nodeid, value);
					break;
				case "Excl":
					SetExpanded(this.TvItemsIncl, nodeid, value);
					break;
			}

			SaveIsExpanded(_root, value, nodeid);
		}

		/// <summary>
		/// se parcurge fiecare nod al fiecarui tree view si se seteaza variabila IsExpanded pentru nodul gasit
		/// </summary>
		/// <param name="list">tree view-ul in lucru</param>
		/// <param name="nodeid">nodul gasit</param>
		/// <param name="value">valoarea pentru IsExpanded</param>
		/// <returns>true pentru gasit, false pentru negasit</returns>
		private static bool SetExpanded(DispatchedObservableCollection<TreeViewItemShort> list, long nodeid,
																		 bool value)
		{
			// A null list reports found, which ends the caller's search for that branch.
			if (list == null) { return true; }
			var found = false;

			foreach (var item in list)
			{
				if (item.NodeId == nodeid)
				{
					item.IsExpanded = value;
					if (value)
					{
						// nu apeleaza functia pt node-ul 0, deoarece nu exista si in Incl si in Excl
						if (item.NodeId > 0 || item.NodeId == item.NodeParentId && item.IsExpanded != value)
						{
							SetExpanded(_tvItemsIncl, item.NodeParentId, value);
							SetExpanded(_tvItemsExcl, item.NodeParentId, value);
						}
					}
					found = true;
					break;
				}
				if (item.Children != null && item.Children.Count > 0)
				{
					if (SetExpanded(item.Children, nodeid, value))
					{
						found = true;
						break;
					}
				}
			}

			return found;
		}

		public static bool Expand(long nodeid, string tvName, DispatchedObservableCollection<TreeViewItemShort> tvitems = null)
		{
			// With no list given, tvName picks the tree: "tvIncl" selects the include tree and
			// anything else the exclude tree.
			var tvfrom = tvitems;
			if (tvfrom == null)
			{
				if (tvName == "tvIncl")
				{
					tvfrom = _tvItemsIncl;
				}
				else
				{
					tvfrom = _tvItemsExcl;
				}
			}

			foreach (var item in tvfrom)
			{
				// Returns true when the id is in this subtree; each level on the way back sets its
				// item expanded, so every ancestor of the match opens.
				if (item.NodeId == nodeid || (item.Children != null && Expand(nodeid, tvName, item.Children)))
				{
					item.IsExpanded = true;
					return true;
				}
			}
			return false;
		}

		public void ExpandedChange(bool value, TreeViewItemShort node)
		{
			// Model-backed node kinds are matched by path in both trees. XML-backed kinds are
			// first looked up by name and NodeId to save IsExpanded in the document, using
			// node.IsExpanded rather than value, and are then matched by id in both trees.
			switch (node.NodeName)
			{
				case "value":
				case "key":
				case "file":
				case "dir":
					{
						var item = this.FindItemByPath(this.TvItemsExcl, node.FullPathItems);
						if (item != null)
						{
							item.IsExpanded = value;
						}

						item = this.FindItemByPath(this.TvItemsIncl, node.FullPathItems);
						if (item != null)
						{
							item.IsExpanded = value;
						}
						break;
					}
				default:
					{
						var xpath = "//" + node.NodeName + "[@NodeId='" + node.NodeId + "']";
						var xmlNode = this._xmlDocument.SelectSingleNode(xpath);
						XmlAttribute xmlA;
						if (xmlNode.Attributes["IsExpanded"] == null)
						{
							xmlA = this._xmlDocument.CreateAttribute("IsExpanded");
							xmlA.Value = node.IsExpanded ? "1" : "0";
							xmlNode.Attributes.Append(xmlA);
						}
						else
						{
							xmlNode.Attributes["IsExpanded"].Value = node.IsExpanded ? "1" : "0";
						}

						var item = this.FindItemByNodeId(this.TvItemsIncl, node.NodeId);
						if (item != null)
						{
							item.IsExpanded = value;
						}

						item = this.FindItemByNodeId(this.TvItemsExcl, node.NodeId);
						if (item != null)
						{
							item.IsExpanded = value;
						}
						break;
					}
			}

		}

		/// <summary>
		/// se parcurge arborele de noduri componentele lui si se seteaza Attributele nodului factic
		/// </summary>
		/// <param name="nodes"></param>
		/// <param name="value">se seteaza daca nodul factic se exapndeaza </param>
		/// <param name="nodeid">nodul pe care se face actiunea</param>
		/// <returns>true pentru gasit, false pentru negasit</returns>
		private static bool SaveIsExpanded(XmlNodeList nodes, bool value, long nodeid)
		{
			// Searches only through the listed element kinds, writing "1" or "0" on the first
			// element whose NodeId matches and stopping there.
			var found = false;
			foreach (XmlNode node in nodes)
			{
				var nodeName = node.Name.ToLower();
				if (nodeName == "dir" || nodeName == "key" || nodeName == "netadapter"
						|| nodeName == "drive" || nodeName == "printer" || nodeName == "netconnection"
						|| nodeName == "printer_driver" || nodeName == "service"
						|| nodeName == "value" || nodeName == "var" || nodeName == "file"
						|| nodeName == "machine" || nodeName == "user")
				{
					var nde = (XmlElement)node;
					var val = Convert.ToInt32(nde.Attributes["NodeId"].Value);
					if (val == nodeid)
					{
						var isExpanded = value ? "1" : "0";
						nde.SetAttribute("IsExpanded", isExpanded);
						found = true;
						break;
					}
					if (node.ChildNodes.Count > 0)
					{
						if (SaveIsExpanded(node.ChildNodes, value, nodeid))
						{
							found = true;
							break;
						}
					}
				}
			}

			return found;
		}

		/// <summary>
		/// functie apelata atunci cand apasa check/uncheck pentru un nod, si trimite mai departe la functia recursiva SetInclExcl
		/// </summary>
		/// <param name="nodeid">nodul pe care se face actiunea</param>
		/// <param name="obj">in ce tree view s-a facut actiunea</param>
		public void SetInclExcl(long nodeid, string obj)
		{
			// "Incl" writes "1" and every other source writes "0"; the trees are rebuilt afterward
			// without re-stamping ids, so NodeIds stay stable.
			var incl = (obj.CompareTo("Incl") == 0 ? "1" : "0");
			SetInclExclStart(_root, nodeid, incl);
			this.RefreshTreeVews(false);
		}

		/// <summary>
		/// functie unde s-a apelat efectiv SetInclExcl
		/// </summary>
		/// <param name="nodes"></param>
		/// <param name="nodeId">nodul pe care se face actiunea</param>
		/// <param name="incl"></param>
		private static void SetInclExclStart(XmlNodeList nodes, long nodeId, string incl)
		{
			// Finds the element by NodeId and sets its incl. When that is "1", it also sets
			// ancestors to "1", climbing until one already holds "1" or has no incl attribute. It
			// then gives the same value to the whole subtree of the matched element. Example:
			// setting C to 1 under P with 0 sets both to 1.
			foreach (XmlNode node in nodes)
			{
				var process = false;
				var nodeName = node.Name.ToLower();
				if (nodeName == "dir" || nodeName == "key" || nodeName == "netadapter" || nodeName == "drive"
						|| nodeName == "printer" || nodeName == "netconnection" || nodeName == "printer_driver"
						|| nodeName == "service" || nodeName == "value" || nodeName == "var" || nodeName == "file"
						|| nodeName == "machine"
						|| nodeName == "user")
				{
					var element = (XmlElement)node;
					var attrId = element.Attributes["NodeId"];
					if (attrId != null && Convert.ToInt32(attrId.Value) == nodeId)
					{
						element.SetAttribute("incl", incl);
						if (incl.CompareTo("1") == 0)
						{
							XmlNode parent = node.ParentNode;
							if (parent != null)
							{
								while (parent != null)
								{
									XmlAttribute attrIncl = parent.Attributes["incl"];
									if (attrIncl != null)
									{
										if (attrIncl.Value.CompareTo(incl) != 0)
										{
											parent.Attributes["incl"].Value = incl;
											parent = parent.ParentNode;
										}
										else
										{
											parent = null;
										}
									}
									else
									{
										parent = null;
									}
								}
							}
						}
						// A matched element's subtree is handled by propagation, so the process
						// flag keeps it from also being searched for the id.
						if (node.ChildNodes.Count > 0)
						{
							SetInclExcl(node.ChildNodes, nodeId, incl);
							process = true;
						}
					}
					if (node.ChildNodes.Count > 0)
					{
						if (!process)
						{
							SetInclExclStart(node.ChildNodes, nodeId, incl);
						}
					}
				}
			}
		}

		/// <summary>
		/// se parcurge arborele de noduri, si se seteaza includerile sau excluderile pentru fiecare in parte
		/// </summary>
		/// <param name="nodes">lista cu arborele nodurilor</param>
		/// <param name="nodeParentId">nodul pe care se face actiunea</param>
		/// <param name="incl">este checked/unchecked nodul </param>
		private static void SetInclExcl(XmlNodeList nodes, long nodeParentId, string incl)
		{
			// Sets incl on every listed child whose NodeParentId equals the given id and recurses
			// with that child's NodeId, so the whole subtree receives the value; children without
			// a NodeParentId are skipped.
			foreach (XmlNode node in nodes)
			{
				var nodeName = node.Name.ToLower();
				if (!(nodeName == "dir" || nodeName == "key" || nodeName == "netadapter" || nodeName == "drive"
						|| nodeName == "printer" || nodeName == "netconnection" || nodeName == "printer_driver"
						|| nodeName == "service" || nodeName == "value" || nodeName == "var" || nodeName == "file"
						|| nodeName == "machine" || nodeName == "user")) continue;
				var xmlNode = (XmlElement)node;
				var nodeIdAttr = xmlNode.Attributes["NodeParentId"];
				if (nodeIdAttr == null || Convert.ToInt32(nodeIdAttr.Value) != nodeParentId) continue;
				xmlNode.SetAttribute("incl", incl);
				if (node.ChildNodes.Count > 0)
				{
					SetInclExcl(node.ChildNodes, Convert.ToInt32(xmlNode.Attributes["NodeId"].Value), incl);
				}
			}
		}

		/// <summary>
		/// functie care salveaza in xml-ul sursa toate includerile si excluderile facute pentru inregistrarile din registri si fisiere
		/// </summary>
		public override void Persist()
		{
			// The model types need a loaded model and a CreateMSI wrapper; if either is missing,
			// the method returns without saving and without closing the form. For File, the
			// install-directory choices are recomputed first; if the chosen directory is gone, the
			// user either confirms falling back to index 0 or cancels, in which case nothing is
			// saved or closed.
			if (FormType == DiffType.File || FormType == DiffType.Registry)
			{
				if (diffModel != null)
				{
					// salveaza xml-ul diferential :: refresh!!!
					var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
					if (createMsiWrapper == null)
					{
						return;
					}

					if (FormType == DiffType.File)
					{
						var currentInstalldir = createMsiWrapper.SelectedInstallDir;
						var instDirsList = new List<string>();
						var selectedInstallDirIndex = FillInstallDirs(diffModel, ref instDirsList, currentInstalldir);
						if (selectedInstallDirIndex < 0)
						{
							var title = Messages.GetText("INSTALLDIR_EXCLUDED_TITLE");
							var message = Messages.GetText("INSTALLDIR_EXCLUDED");
							if (MessageBoxResult.Cancel ==
									MessageBox.Show(string.Format(message, currentInstalldir)
											, title,
											MessageBoxButton.OKCancel,
										 MessageBoxImage.Asterisk, MessageBoxResult.Cancel))
							{
								return;
							}
							createMsiWrapper.InstallDirsList.Clear();
							createMsiWrapper.InstallDirsList.AddRange(instDirsList);
							createMsiWrapper.SelectedInstallDirIndex = 0;
						}
						else
						{
							createMsiWrapper.InstallDirsList.Clear();
							createMsiWrapper.InstallDirsList.AddRange(instDirsList);
							createMsiWrapper.SelectedInstallDirIndex = selectedInstallDirIndex;
						}
					}

					// Saves the model and then writes the included file or value counts to the
					// CreateMSI wrapper.
					var tser = new TSerializer<DiffFile>();
					tser.Save(diffModel, GeneralConfiguration.DiffFileLocation);

					if (FormType == DiffType.File)
					{
						var shortCuts =
								this.diffModel.LocalDrives.GetFiles().Count(
										item => item.IsIncluded);
						createMsiWrapper.InclFile = "(" + shortCuts + ")";
					}
					if (FormType == DiffType.Registry)
					{
						var shortCuts =
								this.diffModel.Registry.GetValues().Count(
										item => item.IsIncluded);
						createMsiWrapper.InclRegistry = "(" + shortCuts + ")";
					}
				}
			}
			else
			{
				if (_xmlDocument != null)
				{
					// Counts are read from the in-memory XML, which holds the user's edits, before
					// it is saved.
					var root = XDocument.Parse(_xmlDocument.OuterXml);
					var typeText = "";
					var tstNodes = root.Root.Elements(GetXmlNodeName(ref typeText));
					// Elements never returns null, so this branch always runs.
					if (tstNodes != null)
					{
						this.SetResultsToCreateMSIWrapper(root.Root);
					}
					_xmlDocument.Save(GeneralConfiguration.DiffFileLocation);
					if (this.FormType == DiffType.Printer)
					{
						var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
						var sm = new SnapshotManager();
						// For printers, the saved file is processed again and then reloaded so
						// that the registry value counts reflect that processing; if the file is
						// gone afterward, the form closes at once.
						sm.RegPrintersNodesIncl(GeneralConfiguration.DiffFileLocation);
						if (createMsiWrapper != null)
						{
							if (!File.Exists(GeneralConfiguration.DiffFileLocation))
							{
								Pools.Close(FormName.IncExcFormNew);
								return;
							}
							XDocument xDocument;
							using (var reader = new XmlTextReader(GeneralConfiguration.DiffFileLocation))
							{
								reader.XmlResolver = null;
								xDocument = XDocument.Load(reader);
								reader.Close();
							}
							var els = xDocument.Root.Descendants("value");
							createMsiWrapper.IsEnableRegistry = els.Count() > 0;
							createMsiWrapper.InclRegistry = "(" + els.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count()
															 + ")";
						}
					}
				}

			}
			Pools.Close(FormName.IncExcFormNew);
		}

		private void SetResultsToCreateMSIWrapper(XContainer root)
		{
			// Writes the counts of elements whose incl is "1", and whether any exist, to the
			// CreateMSI wrapper for the current type. Printer and NetworkCon add up two element
			// kinds each. Descendants compares names exactly, so netConnection and netAdapter must
			// match the XML's spelling.
			var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
			if (createMsiWrapper == null)
			{
				return;
			}

			IEnumerable<XElement> elements;
			switch (FormType)
			{
				case DiffType.File:
					elements = root.Descendants("file");
					createMsiWrapper.IsEnableFile = root.Descendants("dir").Count() > 0;
					var inclCount = elements.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					createMsiWrapper.InclFile = "(" + inclCount + ")";
					// A shortcut is a file whose name contains .lnk after its first character,
					// whose si is not 1 and whose incl is 1. Example: App.lnk counts, while a name
					// starting with .lnk does not.
					var shortCuts = elements.Where(el =>
					{
						var xAttribute = el.Attribute("incl");
						var attribute = el.Attribute("name");
						var xAttribute1 = el.Attribute("si");

						return xAttribute != null && attribute != null &&
									 xAttribute1 != null &&
									 (attribute.Value.ToLower().IndexOf(".lnk") > 0) &&
									 (xAttribute1.Value.CompareTo("1") != 0 && xAttribute.Value.CompareTo("1") == 0);
					}).Count();
					createMsiWrapper.ShortCuts = "(" + shortCuts + ")";
					break;
				case DiffType.Registry:
					elements = root.Descendants("value");
					// Registry always enables its section, and it also reports how many key
					// elements there are.
					createMsiWrapper.IsEnableRegistry = true;
					inclCount = elements.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					createMsiWrapper.InclRegistry = "(" + inclCount + ")";
					createMsiWrapper.RegistryCount = root.Descendants("key").Count();
					break;
				case DiffType.EnvVar:
					elements = root.Descendants("var");
					createMsiWrapper.IsEnableEnvVars = elements.Count() > 0;
					inclCount = elements.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					createMsiWrapper.InclEnvVars = "(" + inclCount + ")";
					break;
				case DiffType.NetworkDrive:
					elements = root.Descendants("drive");
					createMsiWrapper.IsEnableNetDrives = elements.Count() > 0;
					inclCount = elements.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					createMsiWrapper.InclNetDrives = "(" + inclCount + ")";
					break;
				case DiffType.Service:
					elements = root.Descendants("service");
					createMsiWrapper.IsEnableServices = elements.Count() > 0;
					inclCount = elements.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					createMsiWrapper.InclServices = "(" + inclCount + ")";
					break;
				case DiffType.Printer:
					elements = root.Descendants("printer");
					var elementsDrv = root.Descendants("printer_driver");
					createMsiWrapper.IsEnablePrinters = elements.Count() + elementsDrv.Count() > 0;
					inclCount = elements.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					var inclCountDrv = elementsDrv.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					createMsiWrapper.InclPrinters = "(" + (inclCount + inclCountDrv) + ")";
					break;
				case DiffType.NetworkCon:
					elements = root.Descendants("netConnection");
					var elementsAda = root.Descendants("netAdapter");
					createMsiWrapper.IsEnableNetConns = elements.Count() + elementsAda.Count() > 0;
					inclCount = elements.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					inclCountDrv = elementsAda.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count();
					createMsiWrapper.InclNetConns = "(" + (inclCount + inclCountDrv) + ")";
					break;
			}
		}

		public void NodesCountInModel()
		{
			// Counts the model's files or registry values by IsIncluded; any other FormType shows
			// zero in both figures.
			var iCount = 0;
			var xCount = 0;
			switch (FormType)
			{
				case DiffType.File:
					iCount = this.diffModel.LocalDrives.GetFiles().Count(item => item.IsIncluded);
					xCount = this.diffModel.LocalDrives.GetFiles().Count(item => !item.IsIncluded);
					break;
				case DiffType.Registry:
					iCount = this.diffModel.Registry.GetValues().Count(item => item.IsIncluded);
					xCount = this.diffModel.Registry.GetValues().Count(item => !item.IsIncluded);
					break;
			}

			InclFigure = String.Format("{0} ({1})", Messages.GetText("INCL"), iCount);
			ExclFigure = String.Format("{0} ({1})", Messages.GetText("EXCL"), xCount);

		}

		/// <summary>
		/// se determina cu xpath-ul numarul de noduri pe care ne intereseaza: includat si excludat
		/// </summary>
		private void NodesCount()
		{
			// Counts XML elements of the current kind; every element whose incl is not "1" counts
			// as excluded. Example: printers with incl 1, 0, 1 plus one driver with incl 0 give
			// two included and two excluded.
			var doc = XDocument.Parse(_xmlDocument.OuterXml);

			IEnumerable<XElement> items = null;
			IEnumerable<XElement> items2 = null;

			var inclCount = 0;
			var exclCount = 0;
			switch (FormType)
			{
				case DiffType.File:
					items = doc.Root.Descendants("file");
					break;
				case DiffType.Registry:
					items = doc.Root.Descendants("value");
					break;
				case DiffType.EnvVar:
					items = doc.Root.Descendants("var");
					break;
				case DiffType.NetworkDrive:
					items = doc.Root.Descendants("drive");
					break;
				case DiffType.Service:
					items = doc.Root.Descendants("service");
					break;
				case DiffType.Printer:
					items = doc.Root.Descendants("printer");
					items2 = doc.Root.Descendants("printer_driver");
					break;
				case DiffType.NetworkCon:
					items = doc.Root.Descendants("netConnection");
					items2 = doc.Root.Descendants("netAdapter");
					break;
			}
			inclCount = items != null ? items.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count() : 0;
			exclCount = items != null ? items.Where(el => !(el.Attribute("incl").Value.CompareTo("1") == 0)).Count() : 0;
			inclCount += items2 != null ? items2.Where(el => el.Attribute("incl").Value.CompareTo("1") == 0).Count() : 0;
			exclCount += items2 != null ? items2.Where(el => !(el.Attribute("incl").Value.CompareTo("1") == 0)).Count() : 0;

			InclFigure = String.Format("{0} ({1})", Messages.GetText("INCL"), inclCount);
			ExclFigure = String.Format("{0} ({1})", Messages.GetText("EXCL"), exclCount);
		}

		#endregion

		/// <summary>
		/// Finds an element by NodeId among the kinds for the current type, and fills location,
		/// name and a type code. Dir and key locations join their ancestors' path attributes from
		/// the root down, with trailing backslashes trimmed. Example: a dir with path C:\ holding a
		/// dir with path Temp gives C:\Temp. Returns false when nothing matches or when the
		/// FormType is not handled.
		/// </summary>
		public bool GetParents(long nodeid, ref string type, ref string location, ref string name)
		{
			// formeaza lista de parinti
			var doc = XDocument.Parse(_xmlDocument.OuterXml);

			IEnumerable<XElement> items;

			switch (FormType)
			{
				case DiffType.File:
					items = doc.Root.Descendants("dir").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
					if (items.Count() > 0)
					{
						location = string.Join("\\", items.FirstOrDefault().AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray());
						type = "0";
					}
					else
					{
						items = doc.Root.Descendants("file").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
						if (items.Count() > 0)
						{
							location = string.Join("\\", items.FirstOrDefault().Ancestors("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray());
							name = items.FirstOrDefault().Attribute("name").Value;
							type = "1";
						}
						else
						{
							return false;
						}
					}
					break;
				case DiffType.Registry:
					items = doc.Root.Descendants("key").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
					if (items.Count() > 0)
					{
						location = string.Join("\\", items.FirstOrDefault().AncestorsAndSelf("key").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray());
						type = "2";
					}
					else
					{
						items = doc.Root.Descendants("value").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
						if (items.Count() > 0)
						{
							location = string.Join("\\", items.FirstOrDefault().Ancestors("key").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray());
							name = items.FirstOrDefault().Attribute("name").Value;
							type = "2";
						}
						else
						{
							return false;
						}
					}
					break;
				case DiffType.EnvVar:
					items = doc.Root.Descendants("var").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
					if (items.Count() > 0)
					{
						name = items.FirstOrDefault().Attribute("name").Value;
						type = "3";
					}
					else
					{
						return false;
					}
					break;
				case DiffType.NetworkDrive:
					items = doc.Root.Descendants("drive").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
					if (items.Count() > 0)
					{
						location = items.FirstOrDefault().Attribute("location").Value;
						type = "4";
					}
					else
					{
						return false;
					}
					break;
				case DiffType.NetworkCon:
					items = doc.Root.Descendants("netConnection").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
					if (items.Count() > 0)
					{
						name = items.FirstOrDefault().Attribute("name").Value;
						type = "5";
					}
					else
					{
						items = doc.Root.Descendants("netAdapter").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
						if (items.Count() > 0)
						{
							name = items.FirstOrDefault().Attribute("name").Value;
							type = "5";
						}
						else
						{
							return false;
						}
					}
					break;
				case DiffType.Service:
					items = doc.Root.Descendants("service").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
					if (items.Count() > 0)
					{
						name = items.FirstOrDefault().Attribute("name").Value;
						type = "6";
					}
					else
					{
						return false;
					}
					break;
				case DiffType.Printer:
					items = doc.Root.Descendants("printer").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
					if (items.Count() > 0)
					{
						name = items.FirstOrDefault().Attribute("name").Value;
						type = "7";
					}
					else
					{
						items = doc.Root.Descendants("printer_driver").Where(el => el.Attribute("NodeId") != null && Convert.ToInt32(el.Attribute("NodeId").Value) == nodeid);
						if (items.Count() > 0)
						{
							name = items.FirstOrDefault().Attribute("name").Value;
							type = "7";
						}
						else
						{
							return false;
						}
					}
					break;
				default:
					return false;
			}

			return true;
		}

		/// <summary>
		/// Same opening behaviour as JumpTo(TreeViewItemShort), but the target comes from the XML.
		/// When the directory is missing, the nearest existing ancestor found is first shown in a
		/// message box.
		/// </summary>
		public void JumpTo(long nodeid)
		{
			var location = "";
			var name = "";
			var type = "";
			if (GetParents(nodeid, ref type, ref location, ref name))
			{
				Process p = new Process();
				switch (FormType)
				{
					case DiffType.File:
						if (!Directory.Exists(location))
						{
							while (Directory.GetDirectoryRoot(location) != location)
							{
								location = Directory.GetParent(location).FullName;
								if (Directory.Exists(location))
								{
									break;
								}
							}
							MessageBox.Show(location);
						}
						if (Directory.Exists(location))
						{
							p.StartInfo.FileName = "explorer.exe";
							if (name != "" && File.Exists(location + "\\" + name))
							{
								p.StartInfo.Arguments = "/select," + location + "\\" + name;
							}
							else
							{
								p.StartInfo.Arguments = location;
							}
							p.Start();
							p.Close();
						}
						else
						{
							MessageBox.Show(Messages.GetText("DIRNOTEXIST"), Messages.GetText("WARNING"),
											 MessageBoxButton.OK, MessageBoxImage.Asterisk);
						}
						break;
					case DiffType.Registry:
						Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Regedit",
											  "Lastkey", location, RegistryValueKind.String);
						Registry.CurrentUser.Flush();
						p.StartInfo.FileName = "regedit.exe";
						p.Start();
						p.Close();
						break;
				}

			}
		}

		/// <summary>
		/// The old collections are cleared before new ones are assigned, so views bound to the old
		/// instances also go empty; counts are then recomputed from the XML.
		/// </summary>
		private void RefreshTreeVews(bool setRootIDs = true)
		{
			// reset IDs
			if (setRootIDs)
			{
				SetRootIds(this._root, 0);
			}
			TvItemsIncl.Clear();
			TvItemsIncl = GetTreeViewItems(_root, ActionType.Inclusion);
			TvItemsExcl.Clear();
			TvItemsExcl = GetTreeViewItems(_root, ActionType.Exclusion);
			NodesCount();
		}

		/// <summary>
		/// Walks depth-first, parents before children, and collects items whose Name or Value
		/// contains the text, ignoring case. With a null or empty text it still walks the tree but
		/// collects nothing.
		/// </summary>
		private List<TreeViewItemShort> GetAllChildren(DispatchedObservableCollection<TreeViewItemShort> items, string searchstring = null)
		{
			List<TreeViewItemShort> resitems = new List<TreeViewItemShort>();
			if (items == null) { return resitems; }
			foreach (var child in items)
			{
				if (!string.IsNullOrEmpty(searchstring))
				{
					if (child.Name.ToLower().Contains(searchstring.ToLower()) || child.Value.ToLower().Contains(searchstring.ToLower()))
					{
						resitems.Add(child);
					}
				}

				resitems.AddRange(GetAllChildren(child.Children, searchstring));
			}

			return resitems;
		}

		/// <summary>
		/// Clearing the search string makes the next FindInTree call start a new search, even with
		/// the same text.
		/// </summary>
		public void resetSearch()
		{
			_searchString = string.Empty;
			_foundItem = null;
			_foundList = null;
		}

		/// <summary>
		/// A new text or source builds the hit list and shows the first hit; the same text and
		/// source advance to the next hit. After the last hit the search resets and reports no
		/// more, so the next call starts again from the first. Example: with hits A and B,
		/// successive calls give A, B, NO_MORE_FOUND, then A. source is passed to Expand as the
		/// tree name.
		/// </summary>
		public string FindInTree(DispatchedObservableCollection<TreeViewItemShort> items, string searchstring, string source)
		{
			if (string.IsNullOrEmpty(searchstring))
			{
				return string.Empty;
			}
			if (items == null || items.Count == 0)
			{
				return string.Empty;
			}

			if (searchstring != _searchString || _searchSource != source)
			{
				_searchString = searchstring;
				_searchSource = source;

				_foundList = GetAllChildren(items, searchstring);
				if (_foundList.Count == 0)
				{
					resetSearch();
					return Messages.GetText("TEXT_NOT_FOUND");
				}
				_foundItem = _foundList[0];
			}
			else
			{
				if (_foundList.IndexOf(_foundItem) < _foundList.Count - 1)
				{
					_foundItem = _foundList[_foundList.IndexOf(_foundItem) + 1];
				}
				else
				{
					resetSearch();
					return Messages.GetText("NO_MORE_FOUND");
				}
			}

			_foundItem.IsSelected = true;
			Expand(_foundItem.NodeId, source);

			return string.Empty;
		}

		public TreeViewItemShort FindItemByNodeId(System.Windows.Controls.TreeView tv, long nodeid)
		{
			DispatchedObservableCollection<TreeViewItemShort> items;
			// Picks a tree by the control's name, ignoring case; any other name yields null, and
			// the lookup then returns null.
			if (tv.Name.ToLower() == "tvincl")
			{
				items = _tvItemsIncl;
			}
			else if (tv.Name.ToLower() == "tvexcl")
			{
				items = _tvItemsExcl;
			}
			else
			{
				items = null;
			}

			return this.FindItemByNodeId(items, nodeid);
		}

		/// <summary>
		/// A depth-first search that returns the first item with the id, or null.
		/// </summary>
		private TreeViewItemShort FindItemByNodeId(DispatchedObservableCollection<TreeViewItemShort> items, long nodeid)
		{
			if (items == null || items.Count == 0)
			{
				return null;
			}

			foreach (var item in items)
			{
				if (item.NodeId == nodeid)
				{
					return item;
				}
				if (item.Children != null)
				{
					var nodefound = FindItemByNodeId(item.Children, nodeid);
					if (nodefound != null)
					{
						return nodefound;
					}
				}
			}

			return null;
		}

		public List<string> FindItemPathById(System.Windows.Controls.TreeView tv, long nodeid)
		{
			DispatchedObservableCollection<TreeViewItemShort> items;
			if (tv.Name.ToLower() == "tvincl")
			{
				items = _tvItemsIncl;
			}
			else if (tv.Name.ToLower() == "tvexcl")
			{
				items = _tvItemsExcl;
			}
			else
			{
				items = null;
			}

			return this.FindItemPathById(items, nodeid);
		}

		/// <summary>
		/// Returns the names from the top of the tree down to the match, followed by the match's
		/// NodeName as the final entry, or null when the id is not found. Example: C:, Temp, a.txt
		/// gives C:, Temp, a.txt, file.
		/// </summary>
		private List<string> FindItemPathById(DispatchedObservableCollection<TreeViewItemShort> items, long nodeid)
		{
			if (items == null || items.Count == 0)
			{
				return null;
			}

			var path = new List<string>();
			foreach (var item in items)
			{
				var name = item.Name;
				if (item.NodeId == nodeid)
				{
					path.Add(name);
					path.Add(item.NodeName);
					return path;
				}
				if (item.Children != null)
				{
					var nodefound = FindItemPathById(item.Children, nodeid);
					if (nodefound != null)
					{
						path.Add(name);
						path.AddRange(nodefound);
						return path;
					}
				}
			}

			return null;
		}
	}
}
