using System.Collections;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MSIGeneratorWPF.Infrastructure
{
    /// <summary>
    /// Hands the live SelectedItems list of a multi-select grid to the view-model property bound
    /// to the attached SelectedItems, which WPF cannot bind directly.
    /// </summary>
    public static class SelectedItemsBinder
    {
        /// <summary>
        /// The default differs from any bound value, so that binding a view-model property, even
        /// a null one, runs OnSelectedItemsChanged.
        /// </summary>
        private static readonly IList Unbound = new object[0];

        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.RegisterAttached(
            "SelectedItems", typeof(IList), typeof(SelectedItemsBinder),
            new FrameworkPropertyMetadata(Unbound, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemsChanged));

        public static IList GetSelectedItems(DependencyObject element)
        {
            return (IList)element.GetValue(SelectedItemsProperty);
        }

        public static void SetSelectedItems(DependencyObject element, IList value)
        {
            element.SetValue(SelectedItemsProperty, value);
        }

        private static void OnSelectedItemsChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            var selector = element as MultiSelector;
            if (selector != null && !ReferenceEquals(e.NewValue, selector.SelectedItems))
            {
                // SetCurrentValue keeps the binding, which carries the list to the view-model.
                selector.SetCurrentValue(SelectedItemsProperty, selector.SelectedItems);
            }
        }
    }
}
