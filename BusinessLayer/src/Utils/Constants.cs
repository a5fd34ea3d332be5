namespace BusinessLayer.Utils
{
    /// <summary>
    /// Characters of paths and of Formatted text, as strings so they can be joined and searched
    /// for directly.
    /// </summary>
    public static class Constants
    {
        public const string BackSlash = "\\";

        public const string Dot = ".";

        public const string OpenSquareBracket = "[";

        public const string CloseSquareBracket = "]";
    }
}
