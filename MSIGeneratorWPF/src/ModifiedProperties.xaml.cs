namespace MSIGeneratorWPF
{
	using System.Windows;

	using MSIGeneratorWPF.BAL;

	public partial class ModifiedProperties
	{
		public DispatchedObservableCollection<MsiProperty> Properties { get; set; }

		public ModifiedProperties(DispatchedObservableCollection<MsiProperty> properties)
		{
			this.InitializeComponent();
			// DataContext is the window itself, so the list binds to Properties; Properties raises
			// no change notice, so it is set before the context.
			this.Properties = properties;
			this.DataContext = this;
		}

		private void BtnSaveClick(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes a window shown with ShowDialog, so Close is only needed
			// when shown modelessly.
			this.DialogResult = true;
			this.Close();
		}
	}
}
