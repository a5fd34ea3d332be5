/*
 * Describes one exclusion rule whose Location, Name and Value are Pattern matchers. A Pattern
 * holding {parent} keeps its text and builds no regex until ResolveParentRef supplies the parent,
 * so that call must come before IsMatch. A {bin_path} pattern only sets IsBinPath and builds
 * nothing. Other patterns are compiled, and a ^...$ pattern with no unescaped metacharacters is
 * switched to a lowercase exact string comparison.
 */
using System;
using System.Text.RegularExpressions;

namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    internal class ExclusionListFilterItem
    {
        public ExlusionListItemType Type { get; set; }

        public string FilterItemType { get; set; }
        public Pattern Location { get; set; }
        public Pattern Name { get; set; }
        public Pattern Value { get; set; }

        public class Pattern
        {
            private string _regexPatternWithParentRef;
            private RegexOptions _regexOptionsWithParentRef;
            /// <summary>
            /// Matches a non-backslash character, then an even run of backslashes, then a
            /// metacharacter; this means an unescaped metacharacter after the first position. ^ and
            /// $ are not in the set.
            /// </summary>
            private static readonly Regex REGEX_SYMBOLS = new Regex(@"[^\\](?:\\\\)*[\.\[\]\(\)\{\}\*\+\?\|]", RegexOptions.Compiled);
            /// <summary>
            /// Drops a backslash that escapes a non-backslash character, turning \. into a plain
            /// dot.
            /// </summary>
            private static readonly Regex REGEX_ESCAPE_SLASH = new Regex(@"\\(?<symbol>[^\\])", RegexOptions.Compiled);

            public bool IsValid { get; private set; }
            public Regex Regex { get; private set; }
            public string SearchString { get; private set; }
            public bool UseStringSearch { get; private set; }

            public bool HasParentRef { get; private set; }
            public void ResolveParentRef(string parent)
            {
                // Backslashes and dots in the parent are escaped before substitution, so C:\a.b
                // becomes C:\\a\.b inside the pattern.
                parent = parent.Replace("\\", "\\\\").Replace(".", "\\.");
                _regexPatternWithParentRef = _regexPatternWithParentRef.Replace("{parent}", parent);
                CreateRegex(_regexPatternWithParentRef, _regexOptionsWithParentRef);
            }

            public bool IsBinPath { get; private set; }

            public bool IsMatch(string input)
            {
                if(UseStringSearch)
                {
                    // Comparison is case-insensitive because SearchString is stored lowercased;
                    // the RegexOptions do not apply on this path.
                    return input.ToLower().Equals(SearchString);
                }
                return Regex.IsMatch(input);
            }
            
            public Pattern(string regexPattern, RegexOptions options)
            {
                UseStringSearch = false;
                HasParentRef = false;
                IsBinPath =  false;
                IsValid = true;
                // {parent} is checked before {bin_path}, so a pattern holding both is treated as a
                // parent reference.
                if(regexPattern.Contains("{parent}"))
                {
                    HasParentRef = true;
                    _regexPatternWithParentRef = regexPattern;
                    _regexOptionsWithParentRef = options;
                    return;
                }
                if(regexPattern.Contains("{bin_path}"))
                {
                    IsBinPath = true;
                    return;
                }
                CreateRegex(regexPattern, options);
            }

            private void ResolveSearchString(string regexPattern)
            {
                // Safe to index here, because CreateRegex has already rejected empty patterns.
                // Example: ^a\.b$ has only an escaped dot, so it becomes the search string a.b and
                // matches A.B.
                char first = regexPattern[0];
                if(first.Equals('^'))
                {
                    char last = regexPattern[regexPattern.Length-1];
                    if(last.Equals('$') && !REGEX_SYMBOLS.IsMatch(regexPattern))
                    {
                        SearchString = REGEX_ESCAPE_SLASH.Replace(regexPattern, "${symbol}");
                        SearchString = SearchString.Substring(1, SearchString.Length-2).ToLower();
                        UseStringSearch = true;
                    }
                }
            }

            private void CreateRegex(string pattern, RegexOptions options)
            {
                // Empty or null text leaves Regex null and marks the pattern invalid. A pattern
                // the Regex constructor rejects is marked invalid the same way, in the catch
                // below.
                if (String.IsNullOrEmpty(pattern))
                {
                    IsValid = false;
                    return;
                }
                try
                {
                    Regex = new Regex(pattern, options);
                    ResolveSearchString(pattern);
                }
                catch
                {
                    IsValid = false;
                }
            }
        }
    }
}
