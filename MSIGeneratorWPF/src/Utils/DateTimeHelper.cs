/*
 * Parses a slash-separated string in day/month/year order into a DateTime, using the first three
 * parts.
 */
using System;

namespace MSIGeneratorWPF.Utils
{
    public static class DateTimeHelper
    {
        public static DateTime getInFixedFormat(string current)
        {
            // Fewer than three parts throw IndexOutOfRangeException, non-numeric parts throw
            // FormatException, and an impossible day or month throws ArgumentOutOfRangeException.
            if (string.IsNullOrEmpty(current))
            {
                throw new ArgumentException("Argument shouldn't be null or empty");
            }

            var components = current.Split('/');
            int dayNumber = int.Parse(components[0]);
            int monthNumber = int.Parse(components[1]);
            int yearNumber = int.Parse(components[2]);
            return new DateTime(yearNumber, monthNumber, dayNumber);
        }
    }
}
