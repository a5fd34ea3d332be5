/*
 * Holds the nested types of the CreateMSI v3.0 wrapper: enums for tabs, sort direction, header
 * categories and view kinds, a Header class with per-column sort and include/exclude filter state,
 * and checkbox state kept per view. The Header's clear-filter command resets one side's text and
 * checkbox filters, then looks up the pooled CreateMSI wrapper and re-runs list filtering for that
 * side only. TabSettings routes every checkbox property through the CheckKeeper of its current
 * ViewType, so changing ViewType swaps the whole set of values the UI sees.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Input;
    using System.IO;
    using System.Windows;
    using BusinessLayer;
    using MSIGeneratorWPF.UI;
    using System.Windows.Controls;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using MSILayer;
    using log4net;
    using ZetaLongPaths;
    using Microsoft.VisualBasic.Logging;
    
    /// <summary>
    /// Wrapper klasa za CreateMSI format
    /// </summary>
    public partial class CreateMSIWrapper_v3_0 : BasicWrapper
    {
        public enum CreateMsiTabs
		{
            File,
            Registry
		}

        public enum SortDirectionType
        {
            /// <summary>
            /// None is the zero value of the enum, so it is what an unassigned variable of this
            /// type holds.
            /// </summary>
            None,
            Descending,
            Ascending
        }

        public partial class Header : INotifyPropertyChanged
        {
            /// <summary>
            /// Subscriptions are combined onto the delegate field kl, which OnPropertyChanged
            /// invokes.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged
            {
                add
                {
                    this.kl += value;
                }
                remove
                {
                    this.kl -= value;
                }
            }

            public HeaderType HeaderType { get; set; }

            /// <summary>
            /// The setter raises PropertyChanged only when the value actually changes, so assigning
            /// the current value again notifies nobody; the other notifying properties here follow
            /// the same pattern.
            /// </summary>
            public SortDirectionType SortDirection
            {
                get
                {
                    return this.sortDirection;
                }
                set
                {
                    if (value != this.sortDirection)
                    {
                        this.sortDirection = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("SortDirection"));
                    }
                }
            }

            public bool IsFilteredIncl
            {
                get
                {
                    return this.isFilteredIncl;
                }
                set
                {
                    if (value != this.isFilteredIncl)
                    {
                        this.isFilteredIncl = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("IsFilteredIncl"));
                    }
                }
            }

            public bool IsFilteredExcl
            {
                get
                {
                    return this.isFilteredExcl;
                }
                set
                {
                    if (value != this.isFilteredExcl)
                    {
                        this.isFilteredExcl = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("IsFilteredExcl"));
                    }
                }
            }

            /// <summary>
            /// IsTextFilter and IsNumeric are plain auto-properties that raise no notification, so
            /// a binding does not see later changes to them.
            /// </summary>
            public bool IsTextFilter { get; set; }
            public bool IsNumeric { get; set; }

            // Opet samo za numericke filt. npr. (> 100) below sto je prvo polje Below - ovo je drugo polje LessOrMore
            public string LessOrMoreIncl { get; set; }
            /// <summary>
            /// Exclude-side counterpart of LessOrMoreIncl; like it, this raises no change
            /// notification.
            /// </summary>
            public string LessOrMoreExcl { get; set; }

			/// <summary>
			/// Starting from an empty string rather than null means clearing a filter that was
			/// never typed into compares equal and raises no event.
			/// </summary>
			private string textFilterExcl = string.Empty;
            public string TextFilterExcl
            {
                get
                {
                    return this.textFilterExcl;
                }
                set
                {
                    if (value != this.textFilterExcl)
                    {
                        this.textFilterExcl = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("TextFilterExcl"));
                    }
                }
            }

			private string textFilter = string.Empty;
            public string TextFilter
            {
                get
                {
                    return this.textFilter;
                }
                set
                {
                    if (value != this.textFilter)
                    {
                        this.textFilter = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("TextFilter"));
                    }
                }
            }

            /// <summary>
            /// Filters holds the include-side checkboxes and FiltersExcl the exclude-side ones;
            /// either may be null, which ClearFilter allows for.
            /// </summary>
            public DispatchedObservableCollection<HeaderCheckBoxWrapper> Filters { get; set; }
            public DispatchedObservableCollection<HeaderCheckBoxWrapper> FiltersExcl { get; set; }
            public string HeaderText { get; set; }

            // appendujem-o na Header Text. Tipa *kreirana*
            public string FilterDescription { get; set; }

            /// <summary>
            /// Each read builds a new BaseCommand around ClearFilter, and the command parameter
            /// ("Incl" or "Excl") picks which side is cleared.
            /// </summary>
            public ICommand ClearFilterCommand
            {
                get
                {
                    return new BaseCommand(new Action<object>(this.ClearFilter));
                }
            }

            /// <summary>
            /// Public so other code can raise notifications for this header; with no subscribers it
            /// does nothing.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (this.kl != null)
                {
                    this.kl(this, e);
                }
            }

            /// <summary>
            /// Equals is called on args, so args must not be null; any value other than "Incl" or
            /// "Excl" leaves everything unchanged.
            /// </summary>
            private void ClearFilter(object args)
            {
                if (args.Equals("Incl"))
                {
                    // The text filter and every checkbox are cleared before the refresh below, so
                    // the re-filtering already sees the emptied state.
                    this.TextFilter = string.Empty;

                    if (this.Filters != null)
                    {
                        foreach (HeaderCheckBoxWrapper wrapper in this.Filters)
                        {
                            wrapper.ClearFilter();
                        }
                    }

					// Osvezavanje liste
					var wrapper1 = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
					// The wrapper is fetched from Pools by form name; if none is returned or it is
					// not this type, the as cast gives null and the refresh is skipped. The
					// arguments (true, false) re-filter the include side only.
					wrapper1?.ListViewFiltering(true, false);
                }

                if (args.Equals("Excl"))
                {
                    this.TextFilterExcl = string.Empty;

                    if (this.FiltersExcl != null)
                    {
                        foreach (HeaderCheckBoxWrapper wrapper in this.FiltersExcl)
                        {
                            wrapper.ClearFilter();
                        }
                    }

					// Osvezavanje liste
					var wrapper1 = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
					// Mirrors the include branch with (false, true), so only the exclude side is
					// re-filtered.
					wrapper1?.ListViewFiltering(false, true);
                }
            }
        }

        /// <summary>
        /// Every flag starts true, so a fresh view has created, updated and deleted checked on both
        /// the include and exclude sides, with exclude visibility on.
        /// </summary>
        private class CheckKeeper
        {
            public CheckKeeper()
            {
                this.IsCheckCreatedIncl = true;
                this.IsCheckUpdatedIncl = true;
                this.IsCheckDeletedIncl = true;
                this.IsCheckExcludeVisibility = true;

                this.IsCheckCreatedExcl = true;
                this.IsCheckUpdatedExcl = true;
                this.IsCheckDeletedExcl = true;
            }

            public bool IsCheckCreatedExcl { get; set; }
            public bool IsCheckUpdatedExcl { get; set; }
            public bool IsCheckDeletedExcl { get; set; }

            public bool IsCheckCreatedIncl { get; set; }
            public bool IsCheckUpdatedIncl { get; set; }
            public bool IsCheckDeletedIncl { get; set; }

            public bool IsCheckExcludeVisibility { get; set; }
        }

        /// <summary>
        /// TabSettings klasa koja pamti stanje check-box-ova za svaki View u CreateMSI prozoru.
        /// </summary>
        private class TabSettings
        {
            /// <summary>
            /// Each ViewKind gets its own CheckKeeper instance, so changes made in one view never
            /// leak into another, and ListView is the view in effect at start.
            /// </summary>
            public TabSettings()
            {
                this.ViewType = ViewKind.ListView;
                this.CheckBoxes = new Dictionary<ViewKind, CheckKeeper>()
                {
                    { ViewKind.TreeView, new CheckKeeper() },
                    { ViewKind.TreeList, new CheckKeeper() },
                    { ViewKind.ListView, new CheckKeeper() },
                };
                
            }

            /// <summary>
            /// Changing ViewType copies nothing; later reads and writes of the flag properties
            /// simply go to the keeper of the new view.
            /// </summary>
            public ViewKind ViewType { get; set; }

            /// <summary>
            /// The private setter stops the dictionary from being replaced from outside, while its
            /// CheckKeeper entries stay mutable.
            /// </summary>
            public Dictionary<ViewKind, CheckKeeper> CheckBoxes { get; private set; }

            /// <summary>
            /// Every flag property indexes CheckBoxes by ViewType; all three ViewKind values are
            /// keys, so a defined value always resolves. Example: with ViewType TreeView, setting
            /// this to false and then switching to ListView reads true again, because ListView's
            /// keeper was never touched.
            /// </summary>
            public bool IsCheckCreatedExcl
            {
                get
                {
                    return this.CheckBoxes[this.ViewType].IsCheckCreatedExcl;
                }

                set
                {
                    this.CheckBoxes[this.ViewType].IsCheckCreatedExcl = value;
                }
            }

            public bool IsCheckUpdatedExcl
            {
                get
                {
                    return this.CheckBoxes[this.ViewType].IsCheckUpdatedExcl;
                }

                set
                {
                    this.CheckBoxes[this.ViewType].IsCheckUpdatedExcl = value;
                }
            }

            public bool IsCheckDeletedExcl
            {
                get
                {
                    return this.CheckBoxes[this.ViewType].IsCheckDeletedExcl;
                }

                set
                {
                    this.CheckBoxes[this.ViewType].IsCheckDeletedExcl = value;
                }
            }

            public bool IsCheckCreatedIncl
            {
                get
                {
                    return this.CheckBoxes[this.ViewType].IsCheckCreatedIncl;
                }

                set
                {
                    this.CheckBoxes[this.ViewType].IsCheckCreatedIncl = value;
                }
            }

            public bool IsCheckUpdatedIncl
            {
                get
                {
                    return this.CheckBoxes[this.ViewType].IsCheckUpdatedIncl;
                }

                set
                {
                    this.CheckBoxes[this.ViewType].IsCheckUpdatedIncl = value;
                }
            }

            public bool IsCheckDeletedIncl
            {
                get
                {
                    return this.CheckBoxes[this.ViewType].IsCheckDeletedIncl;
                }

                set
                {
                    this.CheckBoxes[this.ViewType].IsCheckDeletedIncl = value;
                }
            }

            /// <summary>
            /// Exclude visibility is also stored per view, so it is restored whenever ViewType
            /// returns to a view.
            /// </summary>
            public bool IsCheckExcludeVisibility
            {
                get
                {
                    return this.CheckBoxes[this.ViewType].IsCheckExcludeVisibility;
                }

                set
                {
                    this.CheckBoxes[this.ViewType].IsCheckExcludeVisibility = value;
                }
            }            
        }

        /// <summary>
        /// Kategorije headera
        /// </summary>
        public enum HeaderType
        {
            /// <summary>
            /// Header.HeaderType takes one of these values to tag which column a header belongs to.
            /// </summary>
            State,
            Key,
            Value,
            Type,
            Name,
            OldValue,
            Directory,
            File,
            Extension,
            Size
        }

        /// <summary>
        /// Pri pokretanju CreateMSI prozora za razliku od PackageExplorer-a trenutni View ce biti ListView
        /// </summary>
        private enum ViewKind
        {
            /// <summary>
            /// These three values are exactly the keys TabSettings puts in its dictionary; a new
            /// value would need an entry there too, or the flag properties would throw
            /// KeyNotFoundException while ViewType holds it.
            /// </summary>
            TreeView,
            TreeList,
            ListView,
        }
                
    }
}
