/*
 * Finds which installed single-byte code pages can represent a string without loss, by converting
 * the string and comparing the round trip. It also keeps a process-wide tally of how often each
 * code page matched, which grows with every call and is never reset here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BusinessLayer.Common.Utils
{
    public class CodePageChecker
    {
        /// <summary>
        /// GetMatchingCodePages reads each counter before incrementing it. A code page without an
        /// entry starts from zero.
        /// </summary>
        public static Dictionary<EncodingInfo, int> CodePageMatchCounters
        {
            get; private set;
        }

        static CodePageChecker()
        {
            CodePageMatchCounters = new Dictionary<EncodingInfo, int>();
        }

        /// <summary>
        /// Extended means a UTF-16 code unit above 127, that is, anything outside ASCII.
        /// </summary>
        public static bool ContainsExtendedChars(string str)
        {
            Predicate<char> isExtended = ch => ch > 127;
            return str.Any(ch => isExtended(ch));
        }

        // Checks whether string can be encoded to string via code page
        public static bool FitCodePage(string str, int codePage)
        {
            if (string.IsNullOrEmpty(str))
                str = string.Empty;

            Encoding dstEncoding = Encoding.GetEncoding(codePage);
            Encoding srcEncoding = Encoding.Unicode;

            byte[] srcBytes = srcEncoding.GetBytes(str);
            byte[] dstBytes = Encoding.Convert(srcEncoding, dstEncoding, srcBytes);

            // Characters the code page lacks come back as substitutes, so an exact ordinal match
            // means every character survived. A null or empty string always fits.
            char[] dstChars = new char[dstEncoding.GetCharCount(dstBytes, 0, dstBytes.Length)];
            dstEncoding.GetChars(dstBytes, 0, dstBytes.Length, dstChars, 0);

            var restored = new string(dstChars);

            if (str.Equals(restored, StringComparison.Ordinal))
                return true;

            return false;
        }

        // Gets all single byte code pages applicable for specified string
        public static HashSet<EncodingInfo> GetMatchingCodePages(string str)
        {
            var result = new HashSet<EncodingInfo>();

            foreach (var info in Encoding.GetEncodings().Where(info => info.GetEncoding().IsSingleByte))
            {
                // Strings made only of ASCII characters match no code page, so the result is empty
                // and no counter changes.
                if (ContainsExtendedChars(str) && FitCodePage(str, info.CodePage))
                {
                    result.Add(info);
                    CodePageMatchCounters[info] = (CodePageMatchCounters.ContainsKey(info) ? CodePageMatchCounters[info] : 0) + 1;
                }
            }

            return result;
        }
    }
}
