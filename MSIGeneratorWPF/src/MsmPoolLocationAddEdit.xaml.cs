/*
 * Adds a new MSM pool location, or edits the one selected in the profile settings. Both wrappers
 * come from Pools. The constructor sets the dialog's action text from whether the profile wrapper
 * has a selected location, and in edit mode it pre-fills the path. Save replaces the selected
 * entry in MsmPoolList with a new item, and closing the form reports the close to Pools.
 */
namespace MSIGeneratorWPF
{
	using System;
	using System.Windows;
	using System.Windows.Forms;

	using BusinessLayer.Common.Messaging;

	using MSIGeneratorWPF.BAL;
	using MSIGeneratorWPF.BAL.Wrappers;

	public partial class MsmPoolLocationAddEdit
	{
		/// <summary>
		/// Field initializers run before the constructor body, so both wrappers exist before
		/// DataContext is set. If Pools returns another type, the as cast gives null.
		/// </summary>
		private readonly MsmPoolLocationAddEditWrapper currentWrapper = Pools.GetWrapper(FormName.MsmPoolLocationAddEdit) as MsmPoolLocationAddEditWrapper;
		private readonly ProfileSettingsWrapper profileConfigWrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;

		public MsmPoolLocationAddEdit()
		{
			this.InitializeComponent();

		    this.DataContext = this.currentWrapper;

		    if (this.profileConfigWrapper != null && this.profileConfigWrapper.SelectedMsmPoolLocation != null)
		    {
		        this.currentWrapper.Action = Messages.GetText("SAVE_MSMPOOL");
		        this.currentWrapper.Location = this.profileConfigWrapper.SelectedMsmPoolLocation.Path;
		    }

		    if (this.profileConfigWrapper != null && this.profileConfigWrapper.SelectedMsmPoolLocation == null)
		    {
		        this.currentWrapper.Action = Messages.GetText("ADD_MSMPOOL");
		    }
		}

		/// <summary>
		/// Raised on every close, including the one at the end of Save, so Pools is told whichever
		/// way the form closes.
		/// </summary>
		private void MsmPoolLocationAddEditOnClosed(object sender, EventArgs e)
		{
			Pools.Close(FormName.MsmPoolLocationAddEdit);
		}

		private void ButtonBrowseOnClick(object sender, RoutedEventArgs e)
		{
			using (var folderBrowserDialog = new FolderBrowserDialog())
			{
				folderBrowserDialog.Description = Messages.GetText("SELECT_MSMPOOL");
				if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					this.currentWrapper.Location = folderBrowserDialog.SelectedPath;
				}
			}
		}

		private void ButtonSaveOnClick(object sender, RoutedEventArgs e)
		{
			if (this.PathCustomTextBox.HasError)
			{
				return;
			}

			var isEnabled = true;

		    // Editing removes the old entry and keeps its IsEnabled value, while a new location
		    // starts enabled.
		    if (this.profileConfigWrapper.SelectedMsmPoolLocation != null)
		    {
		        isEnabled = this.profileConfigWrapper.SelectedMsmPoolLocation.IsEnabled;
		        this.profileConfigWrapper.MsmPoolList.Remove(this.profileConfigWrapper.SelectedMsmPoolLocation);
		    }

		    // TrimEnd removes every trailing backslash, so "D:\Pool\\" becomes "D:\Pool".
		    var trimmedLocation = this.currentWrapper.Location.TrimEnd('\\');

		    var msmPoolLocationItem = new MsmPoolLocationItem { IsEnabled = isEnabled, Path = trimmedLocation };
		    this.profileConfigWrapper.MsmPoolList.Add(msmPoolLocationItem);

		    this.Close();
		}
	}
}
