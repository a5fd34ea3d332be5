using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Common;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Which shortcuts the compare leaves out of the diff, taken from the build profile: for each
    /// place (desktop, quick launch, uninstall) whether its shortcuts are excluded, and the patterns
    /// that tell a shortcut path belongs to that place.
    /// </summary>
    public class ShortcutExclusionOptions
    {
        private readonly Dictionary<ShortcutLocation, bool> _excluded = new Dictionary<ShortcutLocation, bool>();

        private readonly List<Tuple<ShortcutLocation, ActionType, Regex>> _regExps = new List<Tuple<ShortcutLocation, ActionType, Regex>>();

        public void SetShortcutExclusion(ShortcutLocation location, bool isExcluded)
        {
            _excluded[location] = isExcluded;
        }

        /// <summary>
        /// A null pattern is rejected with an ArgumentNullException.
        /// </summary>
        public void AddShortcutRegExp(ShortcutLocation location, ActionType action, Regex regExp)
        {
            if (regExp == null)
                throw new ArgumentNullException("regExp");

            _regExps.Add(Tuple.Create(location, action, regExp));
        }

        public bool IsShortcutsExcluded(ShortcutLocation location)
        {
            bool isExcluded;
            return _excluded.TryGetValue(location, out isExcluded) && isExcluded;
        }

        /// <summary>
        /// True when an exclusion pattern of the place matches the shortcut path and no inclusion
        /// pattern does, so an inclusion match wins, as in the profile's own check. The path is
        /// lowercased before matching.
        /// </summary>
        public bool ExcludeShortcutByRegExp(ShortcutLocation location, string shortcutPath)
        {
            var path = shortcutPath.ToLower();
            var patterns = _regExps.Where(regExp => regExp.Item1 == location).ToList();

            bool isIncluded = patterns.Any(regExp => regExp.Item2 == ActionType.Inclusion && regExp.Item3.IsMatch(path));
            bool isExcluded = patterns.Any(regExp => regExp.Item2 == ActionType.Exclusion && regExp.Item3.IsMatch(path));

            return isExcluded && !isIncluded;
        }
    }
}
