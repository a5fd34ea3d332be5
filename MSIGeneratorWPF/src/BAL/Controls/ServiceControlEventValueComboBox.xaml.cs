/*
 * Lets the user pick a ServiceControlEvent through a combo box and exposes the choice as the
 * bindable Value property, which defaults to None. The constructor sets DataContext to a wrapper
 * that is given this control. Whenever Value changes, the static callback finds that wrapper and
 * calls UpdateItemsList with the new value, so the items follow the bound value. If DataContext is
 * replaced with another object, these updates stop.
 */
using System.Windows;
using System.Windows.Controls;
using static BusinessLayer.DiffModel.Service;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    ///     Interaction logic for ServiceControlEventValueComboBox.xaml
    /// </summary>
    public partial class ServiceControlEventValueComboBox : UserControl
    {
        #region Fields

        /// <summary>
        /// WPF does not raise the change callback for the default value, so UpdateItemsList runs
        /// only after Value first changes away from None.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(ServiceControlEvent), typeof(ServiceControlEventValueComboBox),
                                        new PropertyMetadata(ServiceControlEvent.None, PropertyChangedCallback));

        #endregion

        #region Constructors and Destructors

        public ServiceControlEventValueComboBox()
        {
            this.InitializeComponent();
            // This runs after InitializeComponent, so the XAML bindings inside the control resolve
            // against the wrapper rather than any inherited DataContext.
            this.DataContext = new ServiceControlEventValueComboBoxWrapper(this);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Bindings call GetValue and SetValue directly and skip this setter, which is why the
        /// reaction to changes lives in the static callback.
        /// </summary>
        public ServiceControlEvent Value
        {
            get
            {
                return (ServiceControlEvent)this.GetValue(ValueProperty);
            }
            set
            {
                this.SetValue(ValueProperty, value);
            }
        }

        #endregion

        #region Methods

        private static void PropertyChangedCallback(DependencyObject dependencyObject,
                                                    DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var control = dependencyObject as ServiceControlEventValueComboBox;
            if (control == null)
            {
                return;
            }

            var wrapper = control.DataContext as ServiceControlEventValueComboBoxWrapper;
            if (wrapper == null)
            {
                return;
            }

            // The type check guards the cast, so UpdateItemsList never receives a
            // non-ServiceControlEvent value.
            if (dependencyPropertyChangedEventArgs.NewValue is ServiceControlEvent)
            {
                wrapper.UpdateItemsList((ServiceControlEvent)dependencyPropertyChangedEventArgs.NewValue);
            }
        }

        #endregion
    }
}
