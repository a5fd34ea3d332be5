namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// A property, or directory property, that the tailoring transform sets or removes.
    /// </summary>
    public interface IPropertyChange
    {
        string Name { get; }

        string NewValue { get; }

        bool IsRemoved { get; }
    }
}
