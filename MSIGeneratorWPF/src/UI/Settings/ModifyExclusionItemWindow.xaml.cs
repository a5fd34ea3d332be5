/*
 * Lets the user edit one inclusion or exclusion rule for a single resource type and check its
 * patterns before accepting. The constructor copies the given item, and Init binds the copy as
 * DataContext, fills the action list and calls SetResource. SetResource decides which of the
 * location, name and value fields apply, and records that choice in three flags. Validation and
 * the Test button read those flags. Validation compiles each applicable pattern as a regular
 * expression, and Test then matches a sample path through FilterManager. After the window closes,
 * the caller reads IsOk and Item.
 */
namespace MSIGeneratorWPF.UI.Settings
{
	#region Usings

	using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Windows;

    using BusinessLayer.Common;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Snapshots.Snapshots.Filtering;


    using MSIGeneratorWPF.BAL;
    using System.Windows.Controls;

	#endregion

	public partial class ModifyExclusionItemWindow : Window
	{
        #region Properties

        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <value>
        /// The item.
        /// </value>
        public ExcItem Item { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is ok.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is ok; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsOk { get; private set; }

        #endregion

        #region Fields

        /// <summary>
        /// Set only through SetUseLoc, SetUseName and SetUseValue during SetResource. Validation
        /// and testing skip a field whose flag is false, whatever its text box holds.
        /// </summary>
        private Boolean _usedLoc;
        private Boolean _usedName;
        private Boolean _usedValue;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ModifyExclusionItemWindow"/> class.
        /// </summary>
        /// <param name="item">The item.</param>
        public ModifyExclusionItemWindow(ExcItem item)
		{
            // Edits made through bindings land on this copy, not on the caller's object, so the
            // caller can discard them when IsOk is false.
            this.Item = new ExcItem(item.Action, item.Resource, item.Location, item.Name, item.Value, item.LocationText, item.NameText, item.ValueText);
            this.InitializeComponent();

            // Init reaches named controls, so it must follow InitializeComponent.
            this.Init();
        }

        #endregion

        #region Methods

        private void Init()
        {
            this.DataContext = this.Item;

            // Only these two actions are offered. The combo is preselected with the item's current
            // action, so an unchanged OK keeps it.
            var actions = new DispatchedObservableCollection<ActionType> { ActionType.Inclusion, ActionType.Exclusion };

            this.cmdAction.ItemsSource = actions;
            this.cmdAction.SelectedItem = this.Item.Action;

            // Besides returning the label, SetResource enables or disables the field groups as a
            // side effect.
            this.tbxResourceType.Text = this.SetResource();
        }

        #endregion

        private void btnCancel_Click(Object sender, RoutedEventArgs e)
        {
            // IsOk already defaults to false, so closing the window any other way gives the same
            // result as Cancel.
            this.IsOk = false;
            this.Close();
        }

        private void btnOk_Click(Object sender, RoutedEventArgs e)
        {
            this.IsOk = true;

            // Unlike the bound text fields, the action reaches the item only here, when OK is
            // pressed.
            this.Item.Action = (ActionType)this.cmdAction.SelectedItem;

            this.Close();
        }

        /// <summary>
        /// Each resource type maps to a label and a fixed set of used fields. For example, Variable
        /// uses name and value but not location, and Registry uses all three. Any unlisted value
        /// falls back to all three fields with the UNEXPECTED_ARG text.
        /// </summary>
        private String SetResource()
        {
            String resType = "";

            switch (this.Item.Resource)
            {
                case ResourceType.Directory:
                    resType = Messages.GetText("DIRS");
                    this.SetUseLoc(true);
                    this.SetUseName(false);
                    this.SetUseValue(false);
                    break;
                case ResourceType.NetworkDrive:
                    resType = Messages.GetText("NET_DRIVES");
                    this.SetUseLoc(true);
                    this.SetUseName(true);
                    this.SetUseValue(false);
                    break;
                case ResourceType.NetworkConnection:
                    resType = Messages.GetText("NET_CONNS");
                    this.SetUseLoc(false);
                    this.SetUseName(true);
                    this.SetUseValue(false);
                    break;
                case ResourceType.Service:
                    resType = Messages.GetText("SERVICES");
                    this.SetUseLoc(false);
                    this.SetUseName(true);
                    this.SetUseValue(false);
                    break;
                case ResourceType.Printer:
                    resType = Messages.GetText("PRINTERS");
                    this.SetUseLoc(false);
                    this.SetUseName(true);
                    this.SetUseValue(false);
                    break;
                case ResourceType.Variable:
                    resType = Messages.GetText("ENVS");
                    this.SetUseLoc(false);
                    this.SetUseName(true);
                    this.SetUseValue(true);
                    break;
                case ResourceType.File:
                    resType = Messages.GetText("FILES");
                    this.SetUseLoc(true);
                    this.SetUseName(true);
                    this.SetUseValue(false);
                    break;
                case ResourceType.Registry:
                    resType = Messages.GetText("REGISTRY");
                    this.SetUseLoc(true);
                    this.SetUseName(true);
                    this.SetUseValue(true);
                    break;
                default:
                    resType = Messages.GetText("UNEXPECTED_ARG");
                    this.SetUseLoc(true);
                    this.SetUseName(true);
                    this.SetUseValue(true);
                    break;
            }

            return resType;
        }

        /// <summary>
        /// Disables both location text boxes when unused. tbLoc is collapsed on false but is not
        /// made visible again on true. Both result icons are hidden so no earlier check result is
        /// shown.
        /// </summary>
        private void SetUseLoc(Boolean val)
        {
            this._usedLoc = val;
            this.txbLocation.IsEnabled = val;
            this.txbLocationText.IsEnabled = val;

            if (!val)
            {
                this.tbLoc.Visibility = Visibility.Collapsed;
            }

            this.imgOkLoc.Visibility = Visibility.Collapsed;
            this.imgFailLoc.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same pattern as SetUseLoc, applied to the name controls.
        /// </summary>
        private void SetUseName(Boolean val)
        {
            this._usedName = val;
            this.txbName.IsEnabled = val;
            this.txbNameText.IsEnabled = val;

            if (!val)
            {
                this.tbName.Visibility = Visibility.Collapsed;
            }

            this.imgOkName.Visibility = Visibility.Collapsed;
            this.imgFailName.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same pattern as SetUseLoc, applied to the value controls.
        /// </summary>
        private void SetUseValue(Boolean val)
        {
            this._usedValue = val;
            this.txbValue.IsEnabled = val;
            this.txbValueText.IsEnabled = val;

            if (!val)
            {
                this.tbValue.Visibility = Visibility.Collapsed;
            }

            this.imgOkValue.Visibility = Visibility.Collapsed;
            this.imgFailValue.Visibility = Visibility.Collapsed;
        }

        private void btnHelp_Click(Object sender, RoutedEventArgs e)
        {
            // Starts a process whose file name is the help address, leaving it to the system to
            // open it.
            Process pc = new Process
            {
                EnableRaisingEvents = false,
                StartInfo = { FileName = "http://msdn.microsoft.com/en-us/library/az24scfc.aspx" }
            };

            pc.Start();
        }

        private void btnValidate_Click(Object sender, RoutedEventArgs e)
        {
            // The Boolean result is ignored here; the icons set during validation are the
            // feedback.
            this.ExpresionsValidation();
        }

        /// <summary>
        /// For each used, non-empty field, the text is trimmed, lower-cased, passed through
        /// EnvironmentVariableParsing and compiled by constructing a Regex. A pattern such as
        /// "[abc" throws, and the catch shows the fail icon. Empty fields are skipped and keep
        /// whatever icons they had. Focus calls run in order, so the last failing field ends up
        /// focused. The method returns false if any field fails.
        /// </summary>
        private Boolean ExpresionsValidation()
        {
            Boolean noError = true;
            // The same variable is reused for each field; only its value from the current block is
            // compiled.
            String pattern = "";

            if (this._usedLoc)
            {
                if (!String.IsNullOrEmpty(this.txbLocation.Text.Trim()))
                {
                    pattern = FilterManager.EnvironmentVariableParsing(this.txbLocation.Text.Trim().ToLower());

                    try
                    {
                        new Regex(pattern);
                        this.imgFailLoc.Visibility = Visibility.Collapsed;
                        this.imgOkLoc.Visibility = Visibility.Visible;
                    }
                    catch (Exception)
                    {
                        this.imgOkLoc.Visibility = Visibility.Collapsed;
                        this.imgFailLoc.Visibility = Visibility.Visible;
                        this.txbLocation.Focus();
                        noError = false;
                    }
                }
            }

            if (this._usedName)
            {
                if (!String.IsNullOrEmpty(this.txbName.Text.Trim()))
                {
                    pattern = FilterManager.EnvironmentVariableParsing(this.txbName.Text.Trim().ToLower());

                    try
                    {
                        new Regex(pattern);
                        this.imgFailName.Visibility = Visibility.Collapsed;
                        this.imgOkName.Visibility = Visibility.Visible;
                    }
                    catch (Exception)
                    {
                        this.imgOkName.Visibility = Visibility.Collapsed;
                        this.imgFailName.Visibility = Visibility.Visible;
                        this.txbName.Focus();
                        noError = false;
                    }
                }
            }

            if (this._usedValue)
            {
                if (!String.IsNullOrEmpty(this.txbValue.Text.Trim()))
                {
                    pattern = FilterManager.EnvironmentVariableParsing(this.txbValue.Text.Trim().ToLower());

                    try
                    {
                        new Regex(pattern);
                        this.imgFailValue.Visibility = Visibility.Collapsed;
                        this.imgOkValue.Visibility = Visibility.Visible;
                    }
                    catch (Exception)
                    {
                        this.imgOkValue.Visibility = Visibility.Collapsed;
                        this.imgFailValue.Visibility = Visibility.Visible;
                        this.txbValue.Focus();
                        noError = false;
                    }
                }
            }

            return noError;
        }

        private void btnTest_Click(Object sender, RoutedEventArgs e)
        {
            // With no sample text, the button does nothing and the result icons stay as they were.
            if (String.IsNullOrEmpty(this.txbTest.Text.Trim()))
            {
                return;
            }

            // On a bad pattern, validation has already marked the failing field, so the test is
            // not run.
            if (!this.ExpresionsValidation())
            {
                return;
            }

            Boolean result = false;
            String name = "";

            // The name part is the text after the last backslash. For example, "C:\dir\a.txt"
            // gives "a.txt". Both "C:\dir\" and "a.txt" without a backslash leave the name empty.
            if (!this.txbTest.Text.Trim().EndsWith("\\") && this.txbTest.Text.Trim().Contains("\\"))
            {
                name = this.txbTest.Text.Trim().Substring(this.txbTest.Text.Trim().LastIndexOf("\\") + 1);
            }
            
            // The name pattern is lower-cased here, but the location pattern and the sample text
            // are passed as typed. The value field plays no part in the test. The match outcome
            // comes back through result, and when the call returns false the overall icons are
            // left unchanged.
            if (FilterManager.ExpresionTest(this._usedLoc, this.txbLocation.Text.Trim(), this.txbTest.Text.Trim(), this._usedName, this.txbName.Text.Trim().ToLower(), name, ref result))
            {
                if (result)
                {
                    this.imgOk.Visibility = Visibility.Visible;
                    this.imgFail.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.imgOk.Visibility = Visibility.Collapsed;
                    this.imgFail.Visibility = Visibility.Visible;
                }
            }
        }
    }
}
