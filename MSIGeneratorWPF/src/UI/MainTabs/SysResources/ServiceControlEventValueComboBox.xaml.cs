/*
 * Combo box for choosing a ServiceControlEvent, backed by a
 * ServiceControlEventValueComboBoxWrapper that the constructor installs as its own DataContext.
 * Whenever Value changes, the static callback passes the new value to the wrapper's
 * UpdateItemsList, which keeps the wrapper in step with the bound value.
 */
using System.Windows;
using System.Windows.Controls;
using BusinessLayer.DiffModel.Service;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.MainTabs.SysResources
{
    /// <summary>
    /// Interaction logic for ServiceControlEventValueComboBox.xaml
    /// </summary>
    public partial class ServiceControlEventValueComboBox : UserControl
    {
        /// <summary>
        /// Defaults to ServiceControlEvent.Unknown. The callback runs only on an actual change, so
        /// a control that stays at Unknown never calls UpdateItemsList.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(ServiceControlEvent), typeof(ServiceControlEventValueComboBox),
            new PropertyMetadata(ServiceControlEvent.Unknown, PropertyChangedCallback));

        public ServiceControlEvent Value
        {
            get { return (ServiceControlEvent) GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var target = dependencyObject as ServiceControlEventValueComboBox;
            if (target == null) return;
            // If DataContext has been replaced with anything other than the wrapper, value changes
            // are no longer forwarded.
            var wrapper = target.DataContext as ServiceControlEventValueComboBoxWrapper;
            if (wrapper == null) return;
            if (dependencyPropertyChangedEventArgs.NewValue is ServiceControlEvent)
            {
                wrapper.UpdateItemsList((ServiceControlEvent)dependencyPropertyChangedEventArgs.NewValue);
            }
        }

        public ServiceControlEventValueComboBox()
        {
            InitializeComponent();
            DataContext = new ServiceControlEventValueComboBoxWrapper(this);
        }
    }
}
