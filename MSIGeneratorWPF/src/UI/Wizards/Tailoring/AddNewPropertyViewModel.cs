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
    /// already in the list is replaced. The directory dialog is the same dialog over the directories.
    /// </summary>
    internal class AddNewPropertyViewModel : BasicWrapper
    {
        private readonly ObservableCollection<PropertyItem> _properties;
        private readonly Action<PropertyItem> _onAdded;
        private readonly string _kind;
        private readonly ItemCapturedState _newState;
        private string _name;
        private string _value;
        private ICommand _addCommand;

        public AddNewPropertyViewModel(ObservableCollection<PropertyItem> properties, Action<PropertyItem> onAdded)
            : this(properties, onAdded, "property", ItemCapturedState.Added)
        {
        }

        /// <param name="kind">What a row is, for the log.</param>
        /// <param name="newState">The state of a row that replaces none; a replacing row is Modified.</param>
        protected AddNewPropertyViewModel(ObservableCollection<PropertyItem> properties, Action<PropertyItem> onAdded, string kind, ItemCapturedState newState)
        {
            if (properties == null)
                throw new ArgumentNullException("properties");

            _properties = properties;
            _onAdded = onAdded;
            _kind = kind;
            _newState = newState;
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
        /// Adds the row and closes the dialog given as the command parameter.
        /// </summary>
        public ICommand AddCommand
        {
            get { return _addCommand ?? (_addCommand = new BaseCommand(Add, parameter => !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Value))); }
        }

        private void Add(object parameter)
        {
            Logger.Log(LogLevel.Info, string.Format("[UserAction] Adding {0} {1} {2}", _kind, Name, Value));
            var existing = _properties.FirstOrDefault(item => item.Name == Name);
            var newItem = new PropertyItem
            {
                Name = Name,
                CapturedState = existing == null ? _newState : ItemCapturedState.Modified,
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
