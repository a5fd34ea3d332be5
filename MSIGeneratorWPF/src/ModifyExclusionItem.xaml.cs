/*
 * Lets the user edit a copy of one inclusion or exclusion item in a dialog, check its patterns and
 * try them against sample text. The constructor copies the given item, binds the copy as the data
 * context and runs SetResource. SetResource picks the resource label and decides which of the
 * location, name and value fields apply, recording that in three flags that validation and testing
 * later read. Validation expands environment variables in each used, non-empty pattern and tries
 * to build a regex from it. Testing runs validation first, then passes the location and name
 * patterns to FilterManager.ExpresionTest. Callers read IsOk and Item after the dialog closes.
 */
namespace MSIGeneratorWPF
{
	using System;
	using System.Diagnostics;
	using System.Text.RegularExpressions;
	using System.Windows;
	using System.Windows.Controls;

	using BusinessLayer.Common;
	using BusinessLayer.Common.Messaging;
	using BusinessLayer.Snapshots.Snapshots.Filtering;

	using MSIGeneratorWPF.BAL;

	public partial class ModifyExclusionItem
	{
		/// <summary>
		/// Set only by SetUseLoc, SetUseName and SetUseValue. They decide which text boxes
		/// ExpresionsValidation checks and what btnTest_Click passes as used.
		/// </summary>
		private bool _usedLoc;
		private bool _usedName;
		private bool _usedValue;

		public ExcItem Item { get; private set; }

		public bool IsOk { get; private set; }

		public ModifyExclusionItem(ExcItem item)
		{
			// A new ExcItem built from the passed item's values, so the bound text boxes write
			// into this object rather than the caller's.
			this.Item = new ExcItem(item.Action, item.Resource, item.Location, item.Name, item.Value, item.LocationText, item.NameText, item.ValueText);
			this.InitializeComponent();
			this.Init();
		}

		private void Init()
		{
			// Must follow InitializeComponent, because the controls it binds and the ones
			// SetResource touches are created there.
			this.DataContext = Item;

			var listAct = new DispatchedObservableCollection<ActionType>{ActionType.Inclusion, ActionType.Exclusion};

			this.cmdAction.ItemsSource = listAct;
			// Selecting by enum value works because ActionType values compare by value, so this
			// matches one of the two list entries.
			this.cmdAction.SelectedItem = Item.Action;
			this.tbxResourceType.Text = this.SetResource();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			IsOk = false;
			Close();
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			IsOk = true;

			// Action is the one field copied back by hand here, because the combo box uses
			// ItemsSource rather than a binding.
			Item.Action = (ActionType) this.cmdAction.SelectedItem;

			Close();
		}

		/// <summary>
		/// Maps the resource type to a label and enables only the fields that type uses. For
		/// example, Directory uses location only, Variable uses name and value, and Registry uses
		/// all three. Any unlisted type gets the unexpected-argument label with all fields on.
		/// </summary>
		private string SetResource()
		{
			string value = "";

			switch (Item.Resource)
			{
                case ResourceType.Directory:
					value = Messages.GetText("DIRS");
					this.SetUseLoc(true);
					this.SetUseName(false);
					this.SetUseValue(false);
					break;

				case ResourceType.NetworkDrive:
					value = Messages.GetText("NET_DRIVES");
					this.SetUseLoc(true);
					this.SetUseName(true);
					this.SetUseValue(false);
					break;

				case ResourceType.NetworkConnection:
					value = Messages.GetText("NET_CONNS");
					this.SetUseLoc(false);
					this.SetUseName(true);
					this.SetUseValue(false);
					break;

				case ResourceType.Service:
					value = Messages.GetText("SERVICES");
					this.SetUseLoc(false);
					this.SetUseName(true);
					this.SetUseValue(false);
					break;

				case ResourceType.Printer:
					value = Messages.GetText("PRINTERS");
					this.SetUseLoc(false);
					this.SetUseName(true);
					this.SetUseValue(false);
					break;

				case ResourceType.Variable:
					value = Messages.GetText("ENVS");
					this.SetUseLoc(false);
					this.SetUseName(true);
					this.SetUseValue(true);
					break;

				case ResourceType.File:
					value = Messages.GetText("FILES");
					this.SetUseLoc(true);
					this.SetUseName(true);
					this.SetUseValue(false);
					break;

				case ResourceType.Registry:
					value = Messages.GetText("REGISTRY");
					this.SetUseLoc(true);
					this.SetUseName(true);
					this.SetUseValue(true);
					break;

				default:
					value = Messages.GetText("UNEXPECTED_ARG");
					this.SetUseLoc(true);
					this.SetUseName(true);
					this.SetUseValue(true);
					break;
			}

			return value;
		}

		/// <summary>
		/// Disabling a field also collapses its tbLoc label, but enabling never restores it, so
		/// that relies on the layout's default. Both check icons are hidden each time, so no
		/// earlier result stays on screen.
		/// </summary>
		private void SetUseLoc(bool val)
		{
			this._usedLoc = val;

			this.txbLocation.IsEnabled = val;
			this.txbLocationText.IsEnabled = val;

			if (!val)
			{
				tbLoc.Visibility = Visibility.Collapsed;
			}

			this.imgOkLoc.Visibility = Visibility.Collapsed;
			this.imgFailLoc.Visibility = Visibility.Collapsed;
		}

		private void SetUseName(bool val)
		{
			this._usedName = val;

			this.txbName.IsEnabled = val;
			this.txbNameText.IsEnabled = val;

			if (!val)
			{
				tbName.Visibility = Visibility.Collapsed;
			}

			this.imgOkName.Visibility = Visibility.Collapsed;
			this.imgFailName.Visibility = Visibility.Collapsed;
		}

		private void SetUseValue(bool val)
		{
			this._usedValue = val;

			this.txbValue.IsEnabled = val;
			this.txbValueText.IsEnabled = val;

			if (!val)
			{
				tbValue.Visibility = Visibility.Collapsed;
			}

			this.imgOkValue.Visibility = Visibility.Collapsed;
			this.imgFailValue.Visibility = Visibility.Collapsed;
		}

		private void btnHelp_Click(object sender, RoutedEventArgs e)
		{
			var process = new Process
            {
                EnableRaisingEvents = false, 
                StartInfo = {FileName = @"http://msdn.microsoft.com/en-us/library/az24scfc.aspx"}
            };
		    process.Start();
		}

		private void btnValidate_Click(object sender, RoutedEventArgs e)
		{
			this.ExpresionsValidation();
		}

		/// <summary>
		/// Each of the three checks runs on its own, so one failure does not skip the others and
		/// every used field's icons are updated. Focus ends on the last failing box. Patterns are
		/// lowercased before expansion. Unused or blank fields are skipped, count as valid and keep
		/// their icons as they were.
		/// </summary>
		private bool ExpresionsValidation()
		{
			var retval = true;
			var pattern = "";
			var expandedPattern = "";

			if (this._usedLoc && !String.IsNullOrEmpty(txbLocation.Text.Trim()))
			{
				pattern = txbLocation.Text.Trim();
				expandedPattern = FilterManager.EnvironmentVariableParsing(pattern.ToLower());
				try
				{
					// The Regex is built only to see whether the constructor throws on a bad
					// pattern, and the object is then discarded.
					new Regex(expandedPattern);
					imgFailLoc.Visibility = Visibility.Collapsed;
					imgOkLoc.Visibility = Visibility.Visible;
				}
				catch (Exception)
				{
					imgOkLoc.Visibility = Visibility.Collapsed;
					imgFailLoc.Visibility = Visibility.Visible;
					txbLocation.Focus();
                    retval = false;
				}
			}

			if (this._usedName && !String.IsNullOrEmpty(txbName.Text.Trim()))
			{
				pattern = txbName.Text.Trim();
				expandedPattern = FilterManager.EnvironmentVariableParsing(pattern.ToLower());

				try
				{
					new Regex(expandedPattern);
					imgFailName.Visibility = Visibility.Collapsed;
					imgOkName.Visibility = Visibility.Visible;
				}
				catch (Exception)
				{
					imgOkName.Visibility = Visibility.Collapsed;
					imgFailName.Visibility = Visibility.Visible;
					txbName.Focus();
					retval = false;
				}
			}

			if (this._usedValue && !String.IsNullOrEmpty(txbValue.Text.Trim()))
			{
				pattern = txbValue.Text.Trim();
				expandedPattern = FilterManager.EnvironmentVariableParsing(pattern.ToLower());
				try
				{
					new Regex(expandedPattern);
					imgFailValue.Visibility = Visibility.Collapsed;
					imgOkValue.Visibility = Visibility.Visible;
				}
				catch (Exception)
				{
					imgOkValue.Visibility = Visibility.Collapsed;
					imgFailValue.Visibility = Visibility.Visible;
					txbValue.Focus();
					retval = false;
				}
			}

			return retval;
		}

		/// <summary>
		/// Returns with the result icons unchanged if the test text is blank or any pattern fails
		/// validation.
		/// </summary>
		private void btnTest_Click(object sender, RoutedEventArgs e)
		{
			bool retval = false;
		    if (String.IsNullOrEmpty(txbTest.Text.Trim()))
			{
				return;
			}

			if (!this.ExpresionsValidation())
			{
				return;
			}

			string name = "";
			// The name is the text after the last backslash. "C:\dir\file.txt" gives "file.txt",
			// while "C:\dir\" and "file.txt" both leave it empty.
			if (!txbTest.Text.Trim().EndsWith(@"\") && txbTest.Text.Trim().Contains(@"\"))
			{
				name = txbTest.Text.Trim().Substring(txbTest.Text.Trim().LastIndexOf(@"\") + 1);
			}

		    // Only the name pattern is lowercased here, while the location pattern is passed
		    // trimmed with its case kept. The match result comes back through the ref retval.
		    var result = FilterManager.ExpresionTest(this._usedLoc, this.txbLocation.Text.Trim(), this.txbTest.Text.Trim(), this._usedName, this.txbName.Text.Trim().ToLower(), name, ref retval);

		    // result gates whether the icons change at all, and retval then chooses which icon
		    // shows.
		    if (result)
			{
				if (retval)
				{
					imgOk.Visibility = Visibility.Visible;
					imgFail.Visibility = Visibility.Collapsed;
				}
				else
				{
					imgOk.Visibility = Visibility.Collapsed;
					imgFail.Visibility = Visibility.Visible;
				}
			}
		}
	}
}
