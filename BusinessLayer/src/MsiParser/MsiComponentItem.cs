namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// Values are stored exactly as passed, with no validation or null checks, and cannot change
    /// after construction.
    /// </summary>
    public class MsiComponentItem
    {
        public MsiComponentItem(string name, string id, string dir, uint attr, string keypath)
        {
            Name = name;
            ID = id;
            DirId = dir;
            Attributes = attr;
            KeyPath = keypath;
        }
        public string Name { get; private set; }
        public string ID { get; private set; }
        public string DirId { get; private set; }
        public uint Attributes { get; private set; }
        public string KeyPath { get; private set; }
    }
}
