using BusinessLayer.Common;

namespace MsiGenerator.Configuration
{
    /// <summary>
    /// A shortcut rule of a profile: the kind, whether it includes or excludes, the kind of
    /// shortcut it applies to (an AppliedToTypeForShotcuts name), the pattern and a description.
    /// </summary>
    public class ProfileShortcut
    {
        public RegExpType Type { get; set; }

        public ActionType Action { get; set; }

        public string AppliedTo { get; set; }

        public string RegExp { get; set; }

        public string Description { get; set; }
    }
}
