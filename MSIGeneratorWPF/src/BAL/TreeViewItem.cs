using System.ComponentModel;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.BAL
{
	#region Include/Exclude Tree Item Data Container
	/// <summary>
	/// One node of the old include/exclude tree (IncExcForm): an element of one section of the
	/// diff file with its incl flag. Parent is the node's upper-cased path from the section root,
	/// which IncExcFormWrapper uses to find the element again when saving.
	/// </summary>
	public class TreeViewItem : INotifyPropertyChanged
	{
		ActionType _incl;
		bool _isSelected;
		bool _isExpanded;

		/// <summary>
		/// A folder, key or file element. The extra text and the si and cp attributes are not
		/// shown in this tree.
		/// </summary>
		public TreeViewItem(string nodeName, string id, string name, string additionalInfo, ActionType incl, string cp, string si,
			DispatchedObservableCollection<TreeViewItem> children, string parent)
		{
			NodeName = nodeName;
			Id = id;
			Name = name;
			_incl = incl;
			Children = children;
			Parent = parent;
		}

		/// <summary>
		/// A leaf element (value, variable, service, printer, drive, network entry); every caller
		/// passes an empty text before the flag.
		/// </summary>
		public TreeViewItem(string nodeName, string id, string name, string additionalInfo, string extra, ActionType incl, string cp, string si,
			DispatchedObservableCollection<TreeViewItem> children, string parent)
			: this(nodeName, id, name, additionalInfo, incl, cp, si, children, parent)
		{
		}

		/// <summary>
		/// A grouping element (machine, user) named after its tag.
		/// </summary>
		public TreeViewItem(string nodeName, ActionType incl, DispatchedObservableCollection<TreeViewItem> children, string parent)
		{
			NodeName = nodeName;
			Name = nodeName;
			_incl = incl;
			Children = children;
			Parent = parent;
		}

		#region Properties
		public string NodeName { get; private set; }

		public string Id { get; private set; }

		public string Name { get; private set; }

		public string Parent { get; private set; }

		public DispatchedObservableCollection<TreeViewItem> Children { get; private set; }

		/// <summary>
		/// Yes when the element goes into the package.
		/// </summary>
		public ActionType Incl
		{
			get { return _incl; }
		}

		/// <summary>
		/// The check box of the node: checking includes the element, unchecking excludes it. The
		/// node's children follow, except while the form checks the ancestors of a checked node
		/// (IncExcFormWrapper.IsUpChecked).
		/// </summary>
		public bool IsChecked
		{
			get { return _incl == ActionType.Inclusion; }
			set
			{
				_incl = value ? ActionType.Inclusion : ActionType.Exclusion;
				OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));

				BasicWrapper wrapper;
				bool isUpChecked = Pools.Wrappers.TryGetValue(FormName.IncExcForm, out wrapper)
					&& wrapper is IncExcFormWrapper && ((IncExcFormWrapper)wrapper).IsUpChecked;
				if (isUpChecked || Children == null)
				{
					return;
				}
				foreach (TreeViewItem child in Children)
				{
					child.IsChecked = value;
				}
			}
		}

		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				_isSelected = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsSelected"));
			}
		}

		public bool IsExpanded
		{
			get { return _isExpanded; }
			set
			{
				_isExpanded = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
			}
		}
		#endregion

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
		#endregion
	}
	#endregion
}
