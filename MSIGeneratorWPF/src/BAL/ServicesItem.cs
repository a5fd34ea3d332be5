using BusinessLayer.DiffModel;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// One captured service in the editor's services list. The values are read from and written
    /// straight into the service of the diff model, so an edit here is what the package gets.
    /// </summary>
    public class ServicesItem : BasicItemWrapper
    {
        private readonly Service modelItem;
        private bool isSelected;

        public ServicesItem(Service modelItem)
        {
            this.modelItem = modelItem;
        }

        public string Name
        {
            get { return modelItem.Name; }
            set
            {
                if (modelItem.Name != value)
                {
                    modelItem.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Whether the service goes into the package.
        /// </summary>
        public bool IsChecked
        {
            get { return modelItem.IsIncluded; }
            set
            {
                if (modelItem.IsIncluded != value)
                {
                    modelItem.IsIncluded = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public string DisplayName
        {
            get { return modelItem.DisplayName; }
            set
            {
                modelItem.DisplayName = value;
                DiffFile.IsChanged = true;
                OnPropertyChanged("DisplayName");
            }
        }

        public string Path
        {
            get { return modelItem.Path; }
            set
            {
                modelItem.Path = value;
                DiffFile.IsChanged = true;
                OnPropertyChanged("Path");
            }
        }

        public Service.StartModeType StartMode
        {
            get { return modelItem.StartMode; }
            set
            {
                modelItem.StartMode = value;
                DiffFile.IsChanged = true;
                OnPropertyChanged("StartMode");
            }
        }

        /// <summary>
        /// The service control events (start, stop, delete on install and uninstall) that the
        /// package sets for the service.
        /// </summary>
        public Service.ServiceControlEvent Event
        {
            get { return modelItem.Event; }
            set
            {
                if (modelItem.Event != value)
                {
                    modelItem.Event = value;
                    DiffFile.IsChanged = true;
                    OnPropertyChanged("Event");
                }
            }
        }
    }
}
