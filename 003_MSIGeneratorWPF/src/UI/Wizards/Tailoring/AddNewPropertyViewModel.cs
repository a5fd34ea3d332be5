using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using PACE.Common.Logging;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    /// <summary>
    /// The dialog that adds a property to the captured changes. A property of the same name
    /// already in the list is replaced.
    /// </summary>
    internal class AddNewPropertyViewModel : BasicWrapper
    {
        private readonly ObservableCollection<PropertyItem> _properties;
        private readonly Action<PropertyItem> _onAdded;
        private string _name;
        private string _value;
        private ICommand _addCommand;

        public AddNewPropertyViewModel(ObservableCollection<PropertyItem> properties, Action<PropertyItem> onAdded)
        {
            if (properties == null)
                throw new ArgumentNullException("properties");

            _properties = properties;
            _onAdded = onAdded;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        /// <summary>
        /// Adds the property and closes the dialog given as the command parameter.
        /// </summary>
        public ICommand AddCommand
        {
            get { return _addCommand ?? (_addCommand = new BaseCommand(Add, parameter => !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Value))); }
        }

        private void Add(object parameter)
        {
            Logger.Log(LogLevel.Info, string.Format("[UserAction] Adding property {0} {1}", Name, Value));
            var existing = _properties.FirstOrDefault(item => item.Name == Name);
            var newItem = new PropertyItem
            {
                Name = Name,
                CapturedState = existing == null ? ItemCapturedState.Added : ItemCapturedState.Modified,
                OldValue = existing == null ? string.Empty : existing.OldValue,
                NewValue = Value
            };
            if (existing != null)
            {
                _properties.Remove(existing);
            }
            _properties.Add(newItem);
            if (_onAdded != null)
            {
                _onAdded(newItem);
            }

            var window = parameter as Window;
            if (window != null)
            {
                window.DialogResult = true;
            }
        }
    }
}
