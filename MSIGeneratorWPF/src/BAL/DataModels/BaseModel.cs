/*
 * Base class for view models that raises INotifyPropertyChanged through three helpers. Each helper
 * does nothing when no handler is subscribed.
 */
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Lets the caller name a different sender, so one model can raise a change on behalf of
        /// another object.
        /// </summary>
        public void OnPropertyChanged(object sourse, string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(sourse, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
