using System.Windows;
using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// A radio button with IsCheckedReal, a check state that code and bindings can set and that
    /// follows the button when the user or its group changes it.
    /// </summary>
    public class BindableRadioButton : RadioButton
    {
        public static readonly DependencyProperty IsCheckedRealProperty =
            DependencyProperty.Register("IsCheckedReal", typeof(bool), typeof(BindableRadioButton),
                                        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsCheckedRealChanged));

        public bool IsCheckedReal
        {
            get { return (bool)GetValue(IsCheckedRealProperty); }
            set { SetValue(IsCheckedRealProperty, value); }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            IsCheckedReal = true;
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            IsCheckedReal = false;
        }

        private static void OnIsCheckedRealChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (BindableRadioButton)d;
            if (button.IsChecked != (bool)e.NewValue)
            {
                // SetCurrentValue keeps a binding of IsChecked, which then passes the change on.
                button.SetCurrentValue(IsCheckedProperty, (bool)e.NewValue);
            }
        }
    }
}
