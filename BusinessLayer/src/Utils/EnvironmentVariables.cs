using System;
using System.Text.RegularExpressions;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Working with Environment variables
    /// </summary>
    public class EnvironmentVariables
    {
        /// <summary>
        /// INFO: The environment variable %USERPROFILE% may contain long path (usernames in Cyrillic). 
        /// This can lead to errors (MSI (c) (D8:18) [11:29:58:858]: Note: 1: 2262 2: USERPROFILE 3: - is not valid short file name.). 
        /// But this warning only causes the search to look for alternative directories (User Folders), 
        /// do to this replace environment variable %USERPROFILE%. Msi Value [~];[%USERPROFILE]; on [~];[%USERNAME];
        /// </summary>
        public const string UserProfile = "%USERPROFILE%";
        public const string AllUsersProfile = "%ALLUSERSPROFILE%";

        /// <summary>
        /// Tries to expand environment variable
        /// </summary>
        /// <param name="variable">The string with environment variable to try expand.</param>
        /// <returns>The string with the first environment variable expanded.</returns>
        public static string TryToExpandEnvVar(string variable)
        {
            // Expands only the first %name% token; an undefined variable expands to an empty
            // string.
            if (variable == null)
            {
                throw new ArgumentNullException("variable");
            }

            // Names may contain word characters and parentheses, e.g. %ProgramFiles(x86)%.
            Regex regex = new Regex("%([\\(\\)\\w]+)%");
            Match match = regex.Match(variable);

            if (match.Success && (match.Value != null))
            {
                return variable.Replace(match.Value, Environment.GetEnvironmentVariable(match.Groups[1].Value) ?? string.Empty);
            }

            return variable;
        }

    }
}
