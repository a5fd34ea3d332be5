using System;
using System.Collections.Generic;

namespace BusinessLayer.Common.Utils
{
    public  static class StringExtensionMethods
    {
        /// <summary>
        /// True when the string is null or empty (string.IsNullOrEmpty as an extension).
        /// </summary>
        public static bool IsNullOrEmpry(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// This method split the input string 
        /// </summary>
        /// <param name="str">Input string</param>
        /// <param name="controller">The predicate method which returns true/false.</param>
        /// <returns>IEnumerable of string</returns>
        public static IEnumerable<string> Split(this string str, Func<char, bool> controller)
        {
            // Splits at each character the predicate accepts, dropping that character. Adjacent or
            // trailing separators yield empty pieces, and an empty string yields one empty piece.
            // Nothing runs until the result is enumerated.
            int nextPiece = 0;

            for (int c = 0; c < str.Length; c++)
            {
                if (controller(str[c]))
                {
                    yield return str.Substring(nextPiece, c - nextPiece);
                    nextPiece = c + 1;
                }
            }

            yield return str.Substring(nextPiece);
        }
    }
}
