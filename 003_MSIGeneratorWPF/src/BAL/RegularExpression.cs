using System;
using System.Text.RegularExpressions;
using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// One rule of the regular expression lists that the settings windows edit: the snapshot
    /// settings' INI file, appended file and application setting rules and a profile's shortcut
    /// and file type rules. Incl is the text "Inclusion" or "Exclusion" (empty for file type
    /// rules), AppliedTo the name of what the rule is matched against.
    /// </summary>
    /// <remarks>
    /// The callers build Incl from an ActionType name (ToString, Enum.GetName), and ActionType has
    /// several names per value; any of them is stored as "Inclusion" or "Exclusion", the texts the
    /// lists are saved by.
    /// </remarks>
    public class RegularExpression
    {
        /// <summary>
        /// A rule that includes or excludes. A pattern that is no valid regular expression leaves
        /// RegExp null; the profile editor drops such a rule.
        /// </summary>
        public RegularExpression(RegExpType type, string incl, string appliedTo, string regExp, string description)
        {
            Type = type;
            Incl = InclText(incl);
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

        private static string InclText(string incl)
        {
            ActionType action;
            if (string.IsNullOrEmpty(incl) || !Enum.TryParse(incl, true, out action))
            {
                return incl;
            }

            return action == ActionType.Inclusion ? "Inclusion" : "Exclusion";
        }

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
