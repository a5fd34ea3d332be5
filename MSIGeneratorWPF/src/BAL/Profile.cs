using System.ComponentModel;
using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// A build profile in the lists of the settings windows: its name (the file name without
    /// ".profile") and the path of its file. A rename in the profile editor changes both in place.
    /// </summary>
    public class Profile : INotifyPropertyChanged
    {
        private string name;
        private string path;

        /// <summary>
        /// The profile stored in the file at the path.
        /// </summary>
        public Profile(string path)
            : this(FileSystemHelper.GetFileNameWithoutExtension(path), path)
        {
        }

        public Profile(string name, string path)
        {
            this.name = name;
            this.path = path;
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

        public string Path
        {
            get { return path; }
            set
            {
                path = value;
                OnPropertyChanged("Path");
            }
        }

        /// <summary>
        /// The lists that show profiles without a display member show the name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
