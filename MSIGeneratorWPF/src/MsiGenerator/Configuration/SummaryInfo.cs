using System.ComponentModel;

namespace MsiGenerator.Configuration
{
    /// <summary>
    /// One summary information text of a build profile (Id is a SummaryId name) as the profile
    /// editor shows and edits it.
    /// </summary>
    public class SummaryInfo : INotifyPropertyChanged
    {
        private string value;

        public SummaryInfo(string id, string value)
        {
            Id = id;
            this.value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; private set; }

        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("Value"));
                }
            }
        }
    }
}
