using System.ComponentModel;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The property dialog of the profile editor: the name and value typed, and whether they make
    /// a new property or change the selected one.
    /// </summary>
    public class PropertyAddEditWrapper : BasicWrapper
    {
        private string name = string.Empty;
        private string value = string.Empty;

        public bool IsNew { get; set; }

        public string Name
        {
            get { return name; }
            set
            {
                name = value ?? string.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }

        public string Value
        {
            get { return value; }
            set
            {
                this.value = value ?? string.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("Value"));
            }
        }
    }
}
