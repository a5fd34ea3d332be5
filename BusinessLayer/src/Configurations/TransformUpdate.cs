using System;

namespace BusinessLayer.Configurations
{
    /// <summary>
    /// Parts of a package that a transformation updates
    /// </summary>
    [Flags]
    public enum TransformUpdate
    {
        /// <summary>
        /// Powers of two, so the parts can be combined with bitwise OR.
        /// </summary>
        Properties = 1,
        Features = 2,
        UpdateFiles = 4,
        AddFiles = 8,
        AddRegistry = 16,
        UpdateRegistry = 32
    }
}
