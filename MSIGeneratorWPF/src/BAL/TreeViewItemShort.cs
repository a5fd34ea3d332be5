using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using BusinessLayer.Common;
using BusinessLayer.TreeProcessing.ImportExport;

namespace MSIGeneratorWPF.BAL
{
	#region Include/Exclude Tree Item Data Container
	/// <summary>
	/// One node of the include and exclude trees of IncExcFormNew: an element of one section of the
	/// project (a folder, file, key, value, service, printer, variable...), in the tree of the
	/// side it shows on. Files and registry items carry their node of the project model.
	/// </summary>
	public class TreeViewItemShort : INotifyPropertyChanged
	{
		ActionType _incl;
		bool _isChecked;
		bool _isSelected;
		bool _isExpanded;
		DispatchedObservableCollection<TreeViewItemShort> _children;

		/// <summary>
		/// An element of the project: its tag (NodeName), id, name, the text shown after the name,
		/// the side, the state code (si) and the children, with the numbers the form gave the
		/// element and its parent in the XML.
		/// </summary>
		public TreeViewItemShort(string nodeName, string id, string name, string value, ActionType incl, string act,
			DispatchedObservableCollection<TreeViewItemShort> children, long nodeId, long nodeParentId, bool isExpanded)
		{
			NodeName = nodeName;
			Id = id;
			Name = name;
			Value = value;
			_incl = incl;
			Act = act;
			NodeId = nodeId;
			NodeParentId = nodeParentId;
			_isExpanded = isExpanded;
			Children = children;
		}

		/// <summary>
		/// A grouping element (machine, user) named after its tag.
		/// </summary>
		public TreeViewItemShort(string nodeName, ActionType incl, DispatchedObservableCollection<TreeViewItemShort> children,
			long nodeId, long nodeParentId, bool isExpanded)
			: this(nodeName, string.Empty, nodeName, string.Empty, incl, string.Empty, children, nodeId, nodeParentId, isExpanded)
		{
		}

		/// <summary>
		/// A registry key or value of the project model, shown on the given side.
		/// </summary>
		public TreeViewItemShort(TNode node, ActionType incl)
			: this(node is TRegValue ? "value" : "key", node.ID, node.Name, string.Empty, incl,
				((byte)node.State).ToString(CultureInfo.InvariantCulture), null, 0, 0, node.IsExpanded)
		{
			DiffFileNode = node;
			_isChecked = node.IsChecked;
		}

		#region Properties
		/// <summary>
		/// The XML tag of the element ("dir", "file", "key", "value", "service"...).
		/// </summary>
		public string NodeName { get; private set; }

		public string Id { get; private set; }

		public string Name { get; private set; }

		/// <summary>
		/// The text shown after the name (a location, description or value).
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// The state code of the element (its si attribute).
		/// </summary>
		public string Act { get; private set; }

		public long NodeId { get; private set; }

		public long NodeParentId { get; private set; }

		/// <summary>
		/// The node of the project model, for files and registry items.
		/// </summary>
		public TNode DiffFileNode { get; set; }

		public TreeViewItemShort Parent { get; set; }

		public bool HasParent
		{
			get { return Parent != null; }
		}

		/// <summary>
		/// The children; setting them makes this item their parent.
		/// </summary>
		public DispatchedObservableCollection<TreeViewItemShort> Children
		{
			get { return _children; }
			set
			{
				_children = value;
				if (_children == null)
				{
					return;
				}
				foreach (TreeViewItemShort child in _children)
				{
					child.Parent = this;
				}
			}
		}

		/// <summary>
		/// The names from the root of the tree down to this item.
		/// </summary>
		public List<string> FullPathItems
		{
			get
			{
				List<string> path = Parent == null ? new List<string>() : Parent.FullPathItems;
				path.Add(Name);
				return path;
			}
		}

		/// <summary>
		/// The side of the element: Include when it goes into the package.
		/// </summary>
		public ActionType Incl
		{
			get { return _incl; }
			set
			{
				_incl = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Incl"));
			}
		}

		/// <summary>
		/// The check box of the item, which marks the model node for an export of the checked items.
		/// </summary>
		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				_isChecked = value;
				if (DiffFileNode != null)
				{
					DiffFileNode.IsChecked = value;
				}
				OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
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

		#region Methods
		/// <summary>
		/// Puts the item and everything below it on the given side, in the tree and in the model.
		/// </summary>
		public void SetIncludeForAll(ActionType incl)
		{
			Incl = incl;
			if (DiffFileNode != null)
			{
				DiffFileNode.IsIncluded = incl == ActionType.Inclusion;
			}
			if (Children == null)
			{
				return;
			}
			foreach (TreeViewItemShort child in Children)
			{
				child.SetIncludeForAll(incl);
			}
		}

		/// <summary>
		/// Expands (or collapses) the item and all its ancestors, so that an expanded item is shown.
		/// </summary>
		public void SetExpandedForParent(bool isExpanded)
		{
			for (TreeViewItemShort item = this; item != null; item = item.Parent)
			{
				item.IsExpanded = isExpanded;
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
