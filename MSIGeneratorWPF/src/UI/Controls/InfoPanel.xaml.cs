/*
 * Holds what an info panel displays: a header text, four counts and three check flags, each stored
 * as a dependency property so XAML can bind or style it. Nothing here reacts when a value changes;
 * the class only stores and returns the values.
 */
using System.Windows;
using System.Windows.Controls;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.UI.Controls
{
	/// <summary>
	/// Interaction logic for InfoPanel.xaml
	/// </summary>
	public partial class InfoPanel : UserControl
	{
		/// <summary>
		/// All four counts read as 0 until set, and nothing here rejects a negative value; values
		/// are stored only through GetValue and SetValue, which lets bindings and styles set them.
		/// </summary>
		public static readonly DependencyProperty CountOfAllProperty = DependencyProperty.Register(
			"CountOfAll", typeof(int), typeof(InfoPanel), new PropertyMetadata(0));
		public int CountOfAll
		{
			get
			{
				return (int)GetValue(CountOfAllProperty);
			}
			set
			{
				SetValue(CountOfAllProperty, value);
			}
		}

		public static readonly DependencyProperty CountOfAddProperty = DependencyProperty.Register(
			"CountOfAdd", typeof(int), typeof(InfoPanel), new PropertyMetadata(0));
		public int CountOfAdd
		{
			get
			{
				return (int)GetValue(CountOfAddProperty);
			}
			set
			{
				SetValue(CountOfAddProperty, value);
			}
		}

		public static readonly DependencyProperty CountOfEditProperty = DependencyProperty.Register(
			"CountOfEdit", typeof(int), typeof(InfoPanel), new PropertyMetadata(0));
		public int CountOfEdit
		{
			get
			{
				return (int)GetValue(CountOfEditProperty);
			}
			set
			{
				SetValue(CountOfEditProperty, value);
			}
		}

		public static readonly DependencyProperty CountOfDeleteProperty = DependencyProperty.Register(
			"CountOfDelete", typeof(int), typeof(InfoPanel), new PropertyMetadata(0));
		public int CountOfDelete
		{
			get
			{
				return (int)GetValue(CountOfDeleteProperty);
			}
			set
			{
				SetValue(CountOfDeleteProperty, value);
			}
		}

		/// <summary>
		/// The default is the literal word Header, so an unset header is not empty.
		/// </summary>
		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
			"Header", typeof(string), typeof(InfoPanel), new PropertyMetadata("Header"));
		public string Header
		{
			get
			{
				return (string)GetValue(HeaderProperty);
			}
			set
			{
				SetValue(HeaderProperty, value);
			}
		}

		/// <summary>
		/// The three check flags default to false and are plain stored values with no change
		/// callback.
		/// </summary>
		public static readonly DependencyProperty IsCheckCreatedProperty = DependencyProperty.Register(
			"IsCheckCreated", typeof(bool), typeof(InfoPanel), new PropertyMetadata(false));
		public bool IsCheckCreated
		{
			get
			{
				return (bool)GetValue(IsCheckCreatedProperty);
			}
			set
			{
				SetValue(IsCheckCreatedProperty, value);
			}
		}

		public static readonly DependencyProperty IsCheckUpdatedProperty = DependencyProperty.Register(
			"IsCheckUpdated", typeof(bool), typeof(InfoPanel), new PropertyMetadata(false));
		public bool IsCheckUpdated
		{
			get
			{
				return (bool)GetValue(IsCheckUpdatedProperty);
			}
			set
			{
				SetValue(IsCheckUpdatedProperty, value);
			}
		}

		public static readonly DependencyProperty IsCheckDeletedProperty = DependencyProperty.Register(
			"IsCheckDeleted", typeof(bool), typeof(InfoPanel), new PropertyMetadata(false));
		public bool IsCheckDeleted
		{
			get
			{
				return (bool)GetValue(IsCheckDeletedProperty);
			}
			set
			{
				SetValue(IsCheckDeletedProperty, value);
			}
		}

		public InfoPanel()
		{
			InitializeComponent();
		}
	}
}
