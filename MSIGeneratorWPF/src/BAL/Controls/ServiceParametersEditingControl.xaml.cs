/*
 * Edits the parameters of a service. The ServicesItem being edited is exposed through the
 * Parametres dependency property so XAML can bind it. The property has no metadata, so it defaults
 * to null and nothing reacts when it changes.
 */
using System.Windows;
using System.Windows.Controls;
using BusinessLayer.DiffModel;
using MSIGeneratorWPF.BAL.Controls;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// Interaction logic for ServiceParametersEditingControl.xaml
    /// </summary>
    public partial class ServiceParametersEditingControl : UserControl
    {
        #region Static Fields

        public static readonly DependencyProperty ParametresProperty =
            DependencyProperty.Register(
                "Parametres",
                typeof(ServicesItem),
                typeof(ServiceParametersEditingControl));
        #endregion

        #region Constructors and Destructors

        public ServiceParametersEditingControl()
        {
            this.InitializeComponent();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Bindings go through GetValue and SetValue directly, so any logic added to this setter
        /// would not run for bound updates.
        /// </summary>
        public ServicesItem Parametres
        {
            get
            {
                return (ServicesItem)this.GetValue(ParametresProperty);
            }
            set
            {
                this.SetValue(ParametresProperty, value);
            }
        }

        #endregion
    }
}
