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
    /// The dialog that sets the path of a directory in the captured changes. Like the captured
    /// directory rows, the new row is Modified; a row of the same directory is replaced.
    /// </summary>
    internal class AddNewDirectoryViewModel : BasicWrapper
    {
        private readonly ObservableCollection<PropertyItem> _directories;
        private readonly Action<PropertyItem> _onAdded;
        private string _name;
        private string _value;
        private ICommand _addCommand;

        public AddNewDirectoryViewModel(ObservableCollection<PropertyItem> directories, Action<PropertyItem> onAdded)
        {
            if (directories == null)
                throw new ArgumentNullException("directories");

            _directories = directories;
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
        /// Adds the directory and closes the dialog given as the command parameter.
        /// </summary>
        public ICommand AddCommand
        {
            get { return _addCommand ?? (_addCommand = new BaseCommand(Add, parameter => !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Value))); }
        }

        private void Add(object parameter)
        {
            Logger.Log(LogLevel.Info, string.Format("[UserAction] Adding directory {0} {1}", Name, Value));
            var existing = _directories.FirstOrDefault(item => item.Name == Name);
            var newItem = new PropertyItem
            {
                Name = Name,
                CapturedState = ItemCapturedState.Modified,
                OldValue = existing == null ? string.Empty : existing.OldValue,
                NewValue = Value
            };
            if (existing != null)
            {
                _directories.Remove(existing);
            }
            _directories.Add(newItem);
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
