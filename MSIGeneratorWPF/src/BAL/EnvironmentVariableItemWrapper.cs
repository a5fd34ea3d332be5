using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.EnvVars;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// One captured environment variable in the editor's list. The values are read from and
    /// written straight into the variable of the diff model.
    /// </summary>
    public class EnvironmentVariableItemWrapper : BasicItemWrapper
    {
        private readonly EnvironmentVariable modelItem;
        private bool isSelected;

        public EnvironmentVariableItemWrapper(EnvironmentVariable modelItem)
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
                    DiffFile.IsChanged = true;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Value
        {
            get { return modelItem.Value; }
            set
            {
                if (modelItem.Value != value)
                {
                    modelItem.Value = value;
                    DiffFile.IsChanged = true;
                    OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// True for a system (machine) variable, false for a user one; changing it moves the
        /// variable to the other list of the model.
        /// </summary>
        public bool IsMachine
        {
            get { return modelItem.IsMachine; }
            set
            {
                if (modelItem.IsMachine != value)
                {
                    modelItem.IsMachine = value;
                    DiffFile.IsChanged = true;
                    OnPropertyChanged("IsMachine");
                }
            }
        }

        /// <summary>
        /// Whether the variable goes into the package.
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
    }
}
