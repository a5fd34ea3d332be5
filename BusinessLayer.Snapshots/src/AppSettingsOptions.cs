using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BusinessLayer.Common;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// The application setting patterns of the build profile and the prefix of the property names
    /// made for them, handed to the compare together with the other options.
    /// </summary>
    public class AppSettingsOptions
    {
        private readonly List<Tuple<AppliedToTypeForAppSetting, ActionType, Regex>> _regExps = new List<Tuple<AppliedToTypeForAppSetting, ActionType, Regex>>();

        public string Prefix { get; set; }

        /// <summary>
        /// A null pattern is rejected with an ArgumentNullException.
        /// </summary>
        public void AddAppSettingRegExp(AppliedToTypeForAppSetting appliedTo, ActionType action, Regex regExp)
        {
            if (regExp == null)
                throw new ArgumentNullException("regExp");

            _regExps.Add(Tuple.Create(appliedTo, action, regExp));
        }
    }
}
