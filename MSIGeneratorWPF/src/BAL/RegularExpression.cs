using System;
using System.Text.RegularExpressions;
using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// One rule of the regular expression lists that the settings windows edit: the snapshot
    /// settings' INI file, appended file and application setting rules and a profile's shortcut
    /// and file type rules. Incl is the name of an ActionType value (empty for file type rules),
    /// AppliedTo the name of what the rule is matched against.
    /// </summary>
    public class RegularExpression
    {
        /// <summary>
        /// A rule that includes or excludes. A pattern that is no valid regular expression leaves
        /// RegExp null; the profile editor drops such a rule.
        /// </summary>
        public RegularExpression(RegExpType type, string incl, string appliedTo, string regExp, string description)
        {
            Type = type;
            Incl = incl;
            AppliedTo = appliedTo;
            RegExp = IsValidPattern(regExp) ? regExp : null;
            Description = description;
        }

        /// <summary>
        /// A file type rule, which neither includes nor excludes.
        /// </summary>
        public RegularExpression(RegExpType type, string appliedTo, string regExp, string description)
            : this(type, string.Empty, appliedTo, regExp, description)
        {
        }

        public RegExpType Type { get; private set; }

        public string Incl { get; private set; }

        public string AppliedTo { get; private set; }

        public string RegExp { get; private set; }

        public string Description { get; private set; }

        private static bool IsValidPattern(string pattern)
        {
            if (pattern == null)
            {
                return false;
            }

            try
            {
                new Regex(pattern);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
