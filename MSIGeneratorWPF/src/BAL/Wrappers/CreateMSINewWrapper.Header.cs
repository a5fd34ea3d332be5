/*
 * Holds the view state and column-header model behind the create-package screen's list filtering.
 * TabSettings keeps one CheckKeeper for each view kind and sends every flag property to the keeper
 * of the current ViewType. Changing ViewType therefore swaps the whole set of checkbox states
 * without copying anything. Header is a bindable column header whose filter and sort setters raise
 * PropertyChanged only when the value really changes. Its ClearFilterCommand resets either the
 * include or the exclude filter, then asks the pooled CreateMSINewWrapper to run ListViewFiltering
 * again for that side only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BusinessLayer.BLDiffDetails;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Core.BLPermission;
using BusinessLayer.Filtering.Containers;
using BusinessLayer.Filtering.Containers.Filters;
using BusinessLayer.Filtering.QueryLanguage;
using BusinessLayer.Shortcuts.ShortcutsCreator.Filter;
using BusinessLayer.Snapshots;
using BusinessLayer.Workers;
using MSIGeneratorWPF.Utils;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.Dialog;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSINewWrapper : BasicWrapper
    {
        public enum CreateMsiTabs { File, Registry }

      	#region CreateMSIPool
        /// <summary>
        /// Values used as keys in TabSettings.CheckBoxes; each one needs an entry there, or the
        /// flag properties fail when it is the current ViewType.
        /// </summary>
        private enum ViewKind
        {
            TreeView,
            TreeList,
            ListView
        }

        /// <summary>
        /// Stores checkbox state separately for each view, so that a choice made in one view is not
        /// carried over to another.
        /// </summary>
        private class TabSettings
        {
            //TAB1 - view file, TAB2 - registry, Main->packaging method and advance
            public TabSettings()
            {
                // A new instance starts on the list view until the caller sets another ViewType.
                ViewType = ViewKind.ListView;

                //default value before displaing first time
                CheckBoxes = new Dictionary<ViewKind, CheckKeeper>()
                                 {
                                     {ViewKind.TreeView , new CheckKeeper()},
                                     {ViewKind.TreeList , new CheckKeeper()},
                                     {ViewKind.ListView , new CheckKeeper()},
                                 };

            }

            public ViewKind ViewType { get; set; }
            /// <summary>
            /// Starts with exactly one keeper for each of the three ViewKind values. If a kind is
            /// added to the enum without an entry here, every flag property below throws
            /// KeyNotFoundException while that kind is selected.
            /// </summary>
            public Dictionary<ViewKind, CheckKeeper> CheckBoxes { get; private set; }

            #region IsCheckCreatedExcl
            /// <summary>
            /// This property and the ones below it read and write only the keeper of the current
            /// ViewType. For example, with ViewType set to TreeView, setting IsCheckCreatedExcl to
            /// false changes only the TreeView keeper, and switching back to ListView shows true
            /// again.
            /// </summary>
            public bool IsCheckCreatedExcl
            {
                get { return CheckBoxes[ViewType].IsCheckCreatedExcl; }
                set { CheckBoxes[ViewType].IsCheckCreatedExcl = value; }
            }
            #endregion IsCheckCreatedExcl

            #region IsCheckUpdatedExcl
            public bool IsCheckUpdatedExcl
            {
                get { return CheckBoxes[ViewType].IsCheckUpdatedExcl; }
                set { CheckBoxes[ViewType].IsCheckUpdatedExcl = value; }
            }
            #endregion IsCheckUpdatedExcl

            #region IsCheckDeletedExcl
            public bool IsCheckDeletedExcl
            {
                get { return CheckBoxes[ViewType].IsCheckDeletedExcl; }
                set {  CheckBoxes[ViewType].IsCheckDeletedExcl =value; }
            }
            #endregion IsCheckDeletedExcl

            #region IsCheckCreatedIncl
            public bool IsCheckCreatedIncl
            {
                get { return CheckBoxes[ViewType].IsCheckCreatedIncl; }
                set {  CheckBoxes[ViewType].IsCheckCreatedIncl = value; }
            }
            #endregion IsCheckCreatedIncl

            #region IsCheckUpdatedIncl
            public bool IsCheckUpdatedIncl
            {
                get { return CheckBoxes[ViewType].IsCheckUpdatedIncl; }
                set { CheckBoxes[ViewType].IsCheckUpdatedIncl = value;  }
            }
            #endregion IsCheckUpdatedIncl

            #region IsCheckDeletedIncl
            public bool IsCheckDeletedIncl
            {
                get { return CheckBoxes[ViewType].IsCheckDeletedIncl; }
                set { CheckBoxes[ViewType].IsCheckDeletedIncl = value;  }
            }
            #endregion IsCheckDeletedIncl

            /// <summary>
            /// Routed the same way as the include and exclude flags, so it is also kept separately
            /// for each view.
            /// </summary>
            public bool IsCheckExcludeVisibility
            {
                get { return  CheckBoxes[ViewType].IsCheckExcludeVisibility; }
                set {   CheckBoxes[ViewType].IsCheckExcludeVisibility = value;  }
            }
        }

        /// <summary>
        /// Plain state holder for one view; all seven flags start as true, so every category is
        /// checked until the user changes it.
        /// </summary>
        private class CheckKeeper
        {
            public CheckKeeper()
            {
                //TAB1 default values
                IsCheckCreatedIncl = true;
                IsCheckUpdatedIncl = true;
                IsCheckDeletedIncl = true;
                IsCheckExcludeVisibility = true;
                //TAB1 default values end

                //TAB2 default values
                IsCheckCreatedExcl = true;
                IsCheckUpdatedExcl = true;
                IsCheckDeletedExcl = true;
                //TAB2 default values end
            }

            #region TAB2
          
            public bool IsCheckCreatedExcl { get; set; }
         
            public bool IsCheckUpdatedExcl { get; set; }

           
            public bool IsCheckDeletedExcl { get; set; }
            #endregion


            #region TAB1
          
            public bool IsCheckCreatedIncl { get; set; }
         
            public bool IsCheckUpdatedIncl { get; set; }
          
            public bool IsCheckDeletedIncl { get; set; }
          
            public bool IsCheckExcludeVisibility { get; set; }
            #endregion
        }

        public enum HeaderType
        {
            State,
            Key,
            Value,
            Type,
            Name,
            OldValue,
            Directory,
            File,
            Extension,
            Size,
        }

        public enum SortDirectionType
        {
            None,
            Descending,
            Ascending
        }

        #region Nested Clases

        public partial class Header : INotifyPropertyChanged
        {
            public HeaderType HeaderType { get; set; }
            /// <summary>
            /// The setter compares before assigning, so setting the current value again raises no
            /// notification and bound views do no extra work.
            /// </summary>
            public SortDirectionType SortDirection
            {
                get { return sortDirection; }
                set
                {
                    if (value != sortDirection)
                    {
                        sortDirection = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("SortDirection"));
                    }
                }
            }
            

            #region Fields for filtering
            /// <summary>
            /// Inclusive filter
            /// </summary>
            public bool IsFilteredIncl
            {
                get { return isFilteredIncl; }
                set
                {
                    if (value != isFilteredIncl)
                    {
                        isFilteredIncl = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("IsFilteredIncl"));
                    }
                }
            }
            /// <summary>
            /// Exclusive filter
            /// </summary>
            public bool IsFilteredExcl
            {
                get { return isFilteredExcl; }
                set
                {
                    if (value != isFilteredExcl)
                    {
                        isFilteredExcl = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("IsFilteredExcl"));
                    }
                }
            }

            public bool IsTextFilter { get; set; }
            public bool IsNumeric { get; set; }

            public string LessOrMoreIncl { get; set; }
            public string LessOrMoreExcl { get; set; }

            /// <summary>
            /// Starts empty rather than null, so the first comparison in the setter and any binding
            /// see an empty string.
            /// </summary>
            private string textFilterExcl = string.Empty;

            public string TextFilterExcl
            {
                get { return textFilterExcl; }
                set
                {
                    if (value != textFilterExcl)
                    {
                        textFilterExcl = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("TextFilterExcl"));
                    }
                }
            }

            private string textFilter = string.Empty;

            public string TextFilter
            {
                get { return textFilter; }
                set
                {
                    if (value != textFilter)
                    {
                        textFilter = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("TextFilter"));
                    }
                }
            }

            /// <summary>
            /// May be left null by whoever builds the header; ClearFilter checks for null before
            /// walking either collection.
            /// </summary>
            public DispatchedObservableCollection<HeaderCheckBoxWrapper> Filters { get; set; }
            public DispatchedObservableCollection<HeaderCheckBoxWrapper> FiltersExcl { get; set; }
            #endregion

            public string HeaderText { get; set; }
            public string FilterDescription { get; set; }

            /// <summary>
            /// Each read builds a new BaseCommand bound to ClearFilter; the command parameter
            /// chooses the side to clear.
            /// </summary>
            public ICommand ClearFilterCommand
            {
                get
                {
                    return new BaseCommand(ClearFilter);
                }
            }          

            /// <summary>
            /// Public, so code outside the header can also raise change notifications for it.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }

            /// <summary>
            /// Expects the parameter "Incl" or "Excl"; any other value clears nothing and triggers
            /// no refiltering.
            /// </summary>
            private void ClearFilter(object args)
            {
                if (args.Equals("Incl"))
                {
                    // Setting the text to empty goes through the notifying setter, so the bound
                    // text box is cleared before the checkbox filters are reset.
                    TextFilter = string.Empty;
                    if (Filters != null)
                        foreach (HeaderCheckBoxWrapper headerCheckBoxWrapper in Filters)
                        {
                            headerCheckBoxWrapper.ClearFilter();
                        }

                    // Looks up the screen's wrapper in the pool. If it is missing or of another
                    // type, the filters are still cleared but the list is not filtered again.
                    CreateMSINewWrapper wrapp = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSINewWrapper;
                    if (wrapp != null)
                        wrapp.ListViewFiltering(true, false);
                } 
                
                // Written as a separate if rather than else, but the two strings cannot both
                // match, so at most one side is cleared per call.
                if( args.Equals("Excl"))
                {
                    TextFilterExcl = string.Empty;
                    if (FiltersExcl != null)
                        foreach (HeaderCheckBoxWrapper headerCheckBoxWrapper in FiltersExcl)
                        {
                            headerCheckBoxWrapper.ClearFilter();
                        }

                    // Passing (false, true) asks the wrapper to refilter only the exclusive side,
                    // the mirror of the include branch above.
                    CreateMSINewWrapper wrapp = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSINewWrapper;
                    if (wrapp != null)
                        wrapp.ListViewFiltering(false, true);
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }
        #endregion Nested Clases

        #endregion

    }
}
