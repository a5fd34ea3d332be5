namespace AppV5FormatConverter
{
    using System.IO;

    /// <summary>
    /// Temporary files whose names cannot be guessed beforehand: each is made new, so a file that
    /// someone else put there first makes Create fail rather than being used.
    /// </summary>
    public static class SecureTemporaryFileName
    {
        public enum UseFor
        {
            Ingredients,
            StreamMap,
            Manifest,
            RegistryHive,
            OutputFilesList
        }

        /// <summary>
        /// Creates an empty file in the temporary folder, named after its use and a random part,
        /// and returns its path.
        /// </summary>
        public static string Create(UseFor useFor)
        {
            string fileName = useFor + "_" + Path.ChangeExtension(Path.GetRandomFileName(), ".tmp");
            string path = Path.Combine(Path.GetTempPath(), fileName);
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }

            return path;
        }
    }
}
