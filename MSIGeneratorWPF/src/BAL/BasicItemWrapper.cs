using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The base of the rows that the editor's system resource lists show (printers, services,
    /// environment variables): each row wraps one item of the diff model and tells its bindings
    /// when a value changes.
    /// </summary>
    public class BasicItemWrapper : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
