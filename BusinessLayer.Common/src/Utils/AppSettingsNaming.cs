/*
 * Builds upper-case identifier names for application settings from a prefix, a product name and a
 * value name, and rewrites such names when the product or the prefix changes. Each public method
 * composes or edits the name, cuts anything over 72 characters down to 70, and passes the result
 * through CreateIdString. CreateIdString forces the text to ASCII. If the text is not yet an
 * identifier, it replaces offending characters with underscores, or falls back to "id" when too
 * few characters survive.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BusinessLayer.Common.Utils
{
    public class AppSettingsNaming
    {
        private static readonly Regex reId = new Regex(@"^[_a-zA-Z][_a-zA-Z\.\d]*$");
        private static readonly Regex _reFirstLetter = new Regex(@"^[_a-zA-Z]");
        private static readonly Regex _reNextLetter = new Regex(@"[a-zA-Z\.\d]");

        /// <summary>
        /// The prefix is upper-cased along with the rest, e.g. prefix "p_", product "App" and value
        /// "x" give "P_APP_X".
        /// </summary>
        public static string CreateName(string prefix, string productName, string valueName)
        {
            var name = string.Format("{0}{1}_{2}", prefix, productName, valueName).ToUpper();
            // A name of 71 or 72 characters is kept whole. Only longer names are cut, and they are
            // cut to 70.
            if (name.Length > 72)
            {
                name = name.Substring(0, 70);
            }
            return CreateIdString(name);
        }

        /// <summary>
        /// The old product name is normalized exactly as CreateName did, so it can be found inside
        /// oldName. With oldName "P_APP_X", old product "app", prefixLength 2 and new product
        /// "Tool", the result is "P_TOOL_X".
        /// </summary>
        public static string CreateNameFromOldName(string oldName, string newProductName, string oldProductName, int prefixLength)
        {
            if (!string.IsNullOrEmpty(oldProductName))
            {
                oldProductName = CreateIdString(oldProductName.ToUpper());
            }
            else
            {
                oldProductName = string.Empty;
            }

            var name = oldName;
            // IndexOf finds the first occurrence only. If the product text first appears anywhere
            // other than right after the prefix, the old name is kept. An empty product gives
            // index 0, hence the separate empty check.
            var productIndex = oldName.IndexOf(oldProductName);
            if (productIndex == prefixLength || string.IsNullOrEmpty(oldProductName))
            {
                var prefix = oldName.Substring(0, prefixLength);
                var index = prefix.Length + oldProductName.Length;
                var valueName = string.Empty;
                if (index < oldName.Length)
                {
                    valueName = oldName.Substring(index);
                }
                name = prefix + newProductName.ToUpper() + valueName;
            }

            if (name.Length > 72)
            {
                name = name.Substring(0, 70);
            }

            return CreateIdString(name);
        }

        /// <summary>
        /// If the name does not start with the normalized old prefix, it is returned unchanged,
        /// without cutting or normalizing. An empty old prefix means the new prefix is simply put
        /// in front.
        /// </summary>
        public static string ChangeNamePrefix(string name, string newPrefix, string oldPrefix)
        {
            if (!string.IsNullOrEmpty(oldPrefix))
            {
                oldPrefix = CreateIdString(oldPrefix.ToUpper());
                if (!name.StartsWith(oldPrefix))
                {
                    return name;
                }
            }
            else
            {
                oldPrefix = string.Empty;
            }

            var newName = newPrefix.ToUpper() + name.Substring(oldPrefix.Length);
            if (newName.Length > 72)
            {
                newName = newName.Substring(0, 70);
            }

            return CreateIdString(newName);
        }

        public static string ParseProductName(string productName)
        {
            return CreateIdString(productName.ToUpper());
        }

        /// <summary>
        /// Null passes through unchanged. The ASCII round trip turns each non-ASCII character into
        /// '?', which then fails the identifier pattern and sends the text to Normalize.
        /// </summary>
        private static string CreateIdString(string id)
        {
            string result = id;
            if (result != null)
            {
                Encoding encoding = Encoding.ASCII;
                var bytes = encoding.GetBytes(result);
                result = encoding.GetString(bytes);
                if (!reId.Match(result).Success)
                {
                    result = Normalize(result, "id");
                }
            }

            return result;
        }

        /// <summary>
        /// Each character other than an ASCII letter, digit or dot becomes '_' and counts as a
        /// replacement, underscores included. "A-B" gives "A_B" with 1 replacement. "-" becomes
        /// "_-", then "__" with 2 replacements.
        /// </summary>
        private static string Normalize(string id, string defaultId)
        {
            if (!_reFirstLetter.Match(id).Success)
            {
                id = "_" + id;
            }

            StringBuilder builder = new StringBuilder();
            int replacements = 0;
            foreach (char ch in id.ToCharArray())
            {
                char normalized = ch;
                if (!_reNextLetter.Match(ch.ToString()).Success)
                {
                    normalized = '_';
                    replacements++;
                }
                builder.Append(normalized);
            }
            // The text may have at most length minus 2 replacements, and no fewer than 0. "A_B" (3
            // chars, 1 replacement) is kept, while "__" (allowed 0) returns defaultId.
            int allowedReplacements = builder.Length - 2;
            if (allowedReplacements < 0)
            {
                allowedReplacements = 0;
            }
            if (replacements > allowedReplacements)
            {
                return defaultId;
            }
            return builder.ToString();
        }
    }
}
