/*
 * A name and value pair that the profile editor lists and edits; each setter stores the new text
 * and raises PropertyChanged with the property's name, so bound views refresh.
 */
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// A property of a build profile as the profile editor lists and edits it.
    /// </summary>
    public class Property : INotifyPropertyChanged
    {
        private string name;
        private string value;

        public Property(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Value
        {
            // In the getter no parameter exists, so value here is the field.
            get { return value; }
            set
            {
                // The setter's implicit parameter is also called value and hides the field, so
                // this. is needed; without it the parameter would be assigned to itself and the
                // field would never change.
                this.value = value;
                OnPropertyChanged("Value");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first so that one removed between the null check and the call
            // cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
