/*
 * Editor for service parameters. Its Parametres dependency property carries the ServicesItem being
 * edited, so a parent can bind it in XAML, and the CLR property only calls GetValue and SetValue.
 */
using System.Windows;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.UI.MainTabs.SysResources
{
    /// <summary>
    /// Interaction logic for ServiceParametersEditingControl.xaml
    /// </summary>
    public partial class ServiceParametersEditingControl
    {
        /// <summary>
        /// Registered without metadata, so it defaults to null and has no change callback.
        /// </summary>
        public static readonly DependencyProperty ParametresProperty =
            DependencyProperty.Register("Parametres", typeof(ServicesItem), typeof(ServiceParametersEditingControl));

        public ServicesItem Parametres
        {
            get { return (ServicesItem)GetValue(ParametresProperty); }
            set { SetValue(ParametresProperty, value); }
        }

        public ServiceParametersEditingControl()
        {
            InitializeComponent();
        }
    }
}
