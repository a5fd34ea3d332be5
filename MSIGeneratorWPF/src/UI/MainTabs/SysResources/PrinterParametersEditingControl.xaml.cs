/*
 * Editor for printer parameters. Its Parametres dependency property carries the PrintersItem being
 * edited, so a parent can bind it in XAML, and the CLR property only calls GetValue and SetValue.
 */
using System.Windows;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.UI.MainTabs.SysResources
{
    /// <summary>
    /// Interaction logic for PrinterParametersEditingControl.xaml
    /// </summary>
    public partial class PrinterParametersEditingControl
    {
        /// <summary>
        /// Registered without metadata, so it defaults to null and has no change callback.
        /// </summary>
        public static readonly DependencyProperty ParametresProperty =
            DependencyProperty.Register("Parametres", typeof(PrintersItem), typeof(PrinterParametersEditingControl));

        public PrintersItem Parametres
        {
            get { return (PrintersItem)GetValue(ParametresProperty); }
            set { SetValue(ParametresProperty, value); }
        }

        public PrinterParametersEditingControl()
        {
            InitializeComponent();
        }
    }
}
