/*
 * Holds the MSM pool location being added or edited, together with an action label, for binding.
 * IsValid is recomputed on every Location assignment by checking whether the directory exists.
 */
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// This form allow to add/edit MSM Pool Locations.
    /// </summary>
    public class MsmPoolLocationAddEditWrapper : BasicWrapper
    {
        private string location;
	    private string action;
	    private bool isValid;

	    public string Location
	    {
		    get => location;
		    set
	        {
		        location = value;
		        // Validity is checked only when Location is assigned, so a directory created or
		        // deleted later is not noticed until the next assignment. IsValid is notified
		        // before Location.
		        IsValid = ZetaLongPaths.ZlpIOHelper.DirectoryExists(value);
                OnPropertyChanged(new PropertyChangedEventArgs("Location"));
            }
	    }

	    public bool IsValid
	    {
		    get => isValid;
		    set
		    {
			    isValid = value;
	            OnPropertyChanged(new PropertyChangedEventArgs("IsValid"));
			}
	    }

	    public string Action
	    {
		    get => action;
		    set
		    {
			    action = value;
			    OnPropertyChanged(new PropertyChangedEventArgs("Action"));
		    }
	    }
    }
}
