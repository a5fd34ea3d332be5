namespace MsiGenerator.Configuration
{
    /// <summary>
    /// A folder of merge modules that the profile searches the captured files against; only
    /// enabled ones are searched.
    /// </summary>
    public class MsmPoolLocation
    {
        public bool IsEnabled { get; set; }

        public string Path { get; set; }
    }
}
