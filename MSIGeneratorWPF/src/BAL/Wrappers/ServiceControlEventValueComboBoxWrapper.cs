using System.Collections.Generic;
using System.Linq;
using MSIGeneratorWPF.BAL.Controls;
using static BusinessLayer.DiffModel.Service;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The view-model of the service control event combo box: one checkable entry per event flag.
    /// Ticking an entry sets or clears its flag in the control's Value; a new Value coming from
    /// the binding ticks the entries again through UpdateItemsList.
    /// </summary>
    public class ServiceControlEventValueComboBoxWrapper : BasicWrapper
    {
        private readonly ServiceControlEventValueComboBox control;

        public ServiceControlEventValueComboBoxWrapper(ServiceControlEventValueComboBox control)
        {
            this.control = control;
            Items = new List<EventItem>
            {
                new EventItem(this, ServiceControlEvent.Auto),
                new EventItem(this, ServiceControlEvent.Start),
                new EventItem(this, ServiceControlEvent.Stop),
                new EventItem(this, ServiceControlEvent.Delete),
                new EventItem(this, ServiceControlEvent.UninstallStart),
                new EventItem(this, ServiceControlEvent.UninstallStop),
                new EventItem(this, ServiceControlEvent.UninstallDelete)
            };
            UpdateItemsList(control.Value);
        }

        public List<EventItem> Items { get; private set; }

        /// <summary>
        /// Ticks exactly the entries whose flag the value holds.
        /// </summary>
        public void UpdateItemsList(ServiceControlEvent value)
        {
            foreach (var item in Items)
            {
                item.SetChecked((value & item.Event) == item.Event);
            }
        }

        private void ItemChanged()
        {
            ServiceControlEvent value = ServiceControlEvent.None;
            foreach (var item in Items.Where(item => item.IsChecked))
            {
                value |= item.Event;
            }
            control.Value = value;
        }

        /// <summary>
        /// One event flag of the list.
        /// </summary>
        public class EventItem : BasicItemWrapper
        {
            private readonly ServiceControlEventValueComboBoxWrapper owner;
            private bool isChecked;

            public EventItem(ServiceControlEventValueComboBoxWrapper owner, ServiceControlEvent serviceEvent)
            {
                this.owner = owner;
                Event = serviceEvent;
            }

            public ServiceControlEvent Event { get; private set; }

            public bool IsChecked
            {
                get { return isChecked; }
                set
                {
                    if (isChecked != value)
                    {
                        SetChecked(value);
                        owner.ItemChanged();
                    }
                }
            }

            internal void SetChecked(bool value)
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }
    }
}
