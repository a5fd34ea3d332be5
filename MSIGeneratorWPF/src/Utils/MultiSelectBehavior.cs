using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace MSIGeneratorWPF.Utils
{
    /// <summary>
    /// ListView.SelectedItems is read-only and not a dependency property, so this behavior copies
    /// it into a bindable one.
    /// </summary>
    public class MultiSelectBehavior : Behavior<ListView>
    {
        public static readonly DependencyProperty SelectedItemsListProperty =
            DependencyProperty.Register(
            "SelectedItemsList"
            , typeof(IList)
            , typeof(MultiSelectBehavior));

        /// <summary>
        /// Attach our behavipur. Add event handlers
        /// </summary>
        protected override void OnAttached()
        {
            base.AssociatedObject.SelectionChanged += SelectionChanged;
        }

        /// <summary>
        /// Deattach our behaviour. remove event handlers
        /// </summary>
        protected override void OnDetaching()
        {
            base.AssociatedObject.SelectionChanged -= SelectionChanged;
        }


        /// <summary>
        /// On Selection Changed event, pass the selected items into our dependency property
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The same live collection is assigned each time, so the property value changes only
            // on the first selection; later selections show through that shared instance.
            SelectedItemsList = AssociatedObject.SelectedItems;
        }

        /// <summary>
        /// Selected items list.
        /// </summary>
        public IList SelectedItemsList
        {
            get { return (IList)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }
    }
}
