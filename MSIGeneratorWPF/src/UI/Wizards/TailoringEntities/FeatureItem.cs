using BusinessLayer.Tailoring;
using MSILayer;
using Tordadex.MsiEditor.Common;

namespace MSIGeneratorWPF.UI.Wizards.TailoringEntities
{
    /// <summary>
    /// A row of the features grid: the feature's state in the vendor package and the state the
    /// transform gives it. It is also a PropertyItem whose values read as the state names.
    /// </summary>
    public class FeatureItem : PropertyItem, IFeatureChange
    {
        private FeatureItemValue _oldValue;
        private FeatureItemValue _newValue;

        public new FeatureItemValue OldValue
        {
            get { return _oldValue; }
            set
            {
                _oldValue = value;
                base.OldValue = value.ToString();
            }
        }

        public new FeatureItemValue NewValue
        {
            get { return _newValue; }
            set
            {
                _newValue = value;
                base.NewValue = value.ToString();
            }
        }

        public FeatureAttributes Attributes { get; set; }

        InstallState IFeatureChange.NewState
        {
            get
            {
                switch (NewValue)
                {
                    case FeatureItemValue.NotInstall:
                        return InstallState.Absent;
                    case FeatureItemValue.Advertise:
                        return InstallState.Advertised;
                    case FeatureItemValue.RunFromSource:
                        return InstallState.Source;
                    default:
                        return InstallState.LocalInstalled;
                }
            }
        }
    }
}
