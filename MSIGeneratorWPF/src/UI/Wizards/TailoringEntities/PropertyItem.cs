using BusinessLayer.Tailoring;

namespace MSIGeneratorWPF.UI.Wizards.TailoringEntities
{
    /// <summary>
    /// A row of the captured-changes grids: a property, or the path of a directory, with its
    /// value in the vendor package and the value the transform gives it.
    /// </summary>
    public class PropertyItem : IPropertyChange
    {
        public string Name { get; set; }

        public ItemCapturedState CapturedState { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }

        bool IPropertyChange.IsRemoved
        {
            get { return CapturedState == ItemCapturedState.Removed; }
        }
    }
}
