namespace AppV5FormatConverter.Exceptions
{
    using System;

    /// <summary>
    /// Thrown when neither the project nor the files near it give an install directory.
    /// </summary>
    public class InstallationDirNotFoundException : Exception
    {
        public InstallationDirNotFoundException()
            : base("The installation directory was not found.")
        {
        }
    }
}
