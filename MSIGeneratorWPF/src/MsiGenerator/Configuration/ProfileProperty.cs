namespace MsiGenerator.Configuration
{
    /// <summary>
    /// A property that the profile adds to every package built with it.
    /// </summary>
    public class ProfileProperty
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
