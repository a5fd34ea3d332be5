using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The dialog in which the editor's list view asks where to create a folder and under which
    /// name: the folder is chosen from the project's folders, the name is checked like the name
    /// box of the tree view (it must match one pattern and must not contain the characters of
    /// another).
    /// </summary>
    public class CreateDirectoryForListViewWrapper : BasicWrapper
    {
        private Regex regexValid;
        private Regex invalidCharacters;
        private string input;
        private string selectedItem;

        /// <summary>
        /// The button the dialog was closed with: OK when the folder is to be created, Cancel
        /// otherwise.
        /// </summary>
        public static MessageBoxResult Result { get; set; }

        /// <summary>
        /// Prepares the dialog before it is shown: the folders to choose from and the one chosen at
        /// first, the name the box starts with (result), the checks of the name, and the texts of
        /// the OK button and of the title (those of the editor's "create folder" when null).
        /// </summary>
        public void Initialize(string buttonText, IEnumerable<string> pathCollection, string defaultPath, string result, string title,
            Regex regexValid, Regex invalidCharacters)
        {
            this.regexValid = regexValid;
            this.invalidCharacters = invalidCharacters;
            ButtonText = buttonText ?? Messages.GetText("MessageBtnCreate");
            Title = title ?? Messages.GetText("CREATE_FOLDER");
            PathCollection = pathCollection.ToList();
            Result = MessageBoxResult.Cancel;
            OnPropertyChanged("ButtonText");
            OnPropertyChanged("Title");
            OnPropertyChanged("PathCollection");
            SelectedItem = PathCollection.Contains(defaultPath) ? defaultPath : PathCollection.FirstOrDefault();
            Input = result ?? string.Empty;
        }

        public string Title { get; private set; }

        public string ButtonText { get; private set; }

        /// <summary>
        /// The folders the new folder can be created in.
        /// </summary>
        public List<string> PathCollection { get; private set; }

        /// <summary>
        /// The folder the new folder is created in.
        /// </summary>
        public string SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                OnPropertyChanged("SelectedItem");
                OnPropertyChanged("IsInputValid");
            }
        }

        /// <summary>
        /// The name of the new folder.
        /// </summary>
        public string Input
        {
            get { return input; }
            set
            {
                input = value;
                OnPropertyChanged("Input");
                OnPropertyChanged("ValidationMessage");
                OnPropertyChanged("IsInputValid");
            }
        }

        /// <summary>
        /// Why the name cannot be used; null when it can.
        /// </summary>
        public string ValidationMessage
        {
            get
            {
                string name = input ?? string.Empty;
                if (regexValid != null && !regexValid.IsMatch(name))
                {
                    return Messages.GetText("NON_VALID_FOLDER_NAME");
                }
                if (invalidCharacters != null && invalidCharacters.IsMatch(name))
                {
                    return Messages.GetText("FORBIDDEN_CHARACTERS");
                }
                return null;
            }
        }

        /// <summary>
        /// True when a folder is chosen and the name passes the checks.
        /// </summary>
        public bool IsInputValid
        {
            get { return !string.IsNullOrEmpty(selectedItem) && ValidationMessage == null; }
        }
    }
}
