using System.ComponentModel;
using System.Windows.Controls;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The regular expression list window: the list it edits, which belongs to the settings or
    /// the profile editor that opened it, the kind of the list and the selected rule.
    /// </summary>
    public class RegularExpressionListWrapper : BasicWrapper
    {
        private DispatchedObservableCollection<RegularExpression> regExps;
        private RegularExpression selectedRegExp;

        /// <summary>
        /// The edited list itself, not a copy: adding and removing rules changes the opener's list.
        /// </summary>
        public DispatchedObservableCollection<RegularExpression> RegExps
        {
            get { return regExps; }
            set
            {
                regExps = value;
                OnPropertyChanged(new PropertyChangedEventArgs("RegExps"));
            }
        }

        /// <summary>
        /// Which list is edited; it decides where the add and remove buttons make their changes.
        /// </summary>
        public RegExpType FormType { get; set; }

        public RegularExpression SelectedRegExp
        {
            get { return selectedRegExp; }
            set
            {
                selectedRegExp = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedRegExp"));
            }
        }

        /// <summary>
        /// Sorts the list view by the property: ascending, or descending when it is already sorted
        /// ascending by it. Returns the new direction for the column's arrow.
        /// </summary>
        public ListSortDirection? Sort(string propertyName, ListView listView)
        {
            return CreateMsiViewModelHelper.SortListView(listView, propertyName);
        }
    }
}
