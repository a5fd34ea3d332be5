namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// A property, or the path of a directory, with the value it has at one point of the emulated
    /// installation: as the package sets it, or as the installation ended.
    /// </summary>
    public class CapturedPropertyItem
    {
        public CapturedPropertyItem(string property, string value)
        {
            Property = property;
            Value = value;
        }

        public string Property { get; private set; }

        public string Value { get; private set; }
    }
}
