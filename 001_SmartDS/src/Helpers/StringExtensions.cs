using System.Linq;

namespace SmartDS.Helpers
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// True when the text is one or more of the digits 0 to 9 and nothing else.
        /// </summary>
        public static bool IsNumber(this string value) => !string.IsNullOrEmpty(value) && value.All(c => c >= '0' && c <= '9');
    }
}
