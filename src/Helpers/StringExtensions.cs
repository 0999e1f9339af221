using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SmartDS.Helpers
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// True when the text is one or more of the digits 0 to 9 and nothing else.
        /// </summary>
        public static bool IsNumber(this string value) => !string.IsNullOrEmpty(value) && value.All(c => c >= '0' && c <= '9');

        /// <summary>
        /// The version the text starts with, at least major.minor: "2" gives 2.0 and "1.0.7-beta"
        /// gives 1.0.7. Text that starts with no number throws, as System.Version does.
        /// </summary>
        public static Version ToVersion(this string value)
        {
            var numbers = Regex.Match(value, @"^\d+(\.\d+){0,3}").Value;
            return new Version(numbers.Contains('.') ? numbers : numbers + ".0");
        }
    }
}
