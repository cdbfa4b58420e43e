using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;

namespace Util
{
    public static class StringExtensions
    {
        /// <summary>
        /// Masks a card number with '*': with showClear the last four characters stay readable.
        /// </summary>
        public static string MaskStringSemi(this string value, bool showClear = false)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var clear = showClear ? System.Math.Min(4, value.Length) : 0;
            return new string('*', value.Length - clear) + value.Substring(value.Length - clear);
        }

        public static int CountCharacters(this string value, char character)
        {
            var count = 0;
            foreach (var c in value)
            {
                if (c == character) count++;
            }
            return count;
        }

        /// <summary>True when the list holds a string equal to value.</summary>
        public static bool ContainsByContent(this IEnumerable<string> list, string value)
        {
            return list.Any(item => string.Equals(item, value));
        }

        /// <summary>
        /// The address without its scheme, a leading "www." and a trailing '/', so the forms of one
        /// site compare equal: "https://www.example.com/" gives "example.com".
        /// </summary>
        public static string TrimUrl(string url)
        {
            var scheme = url.IndexOf("://", System.StringComparison.Ordinal);
            if (scheme >= 0) url = url.Substring(scheme + 3);
            if (url.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase)) url = url.Substring(4);
            return url.TrimEnd('/');
        }

        /// <summary>The text without the characters that XML cannot hold.</summary>
        public static string CleanInvalidXmlChars(this string value)
        {
            return new string(value.Where(XmlConvert.IsXmlChar).ToArray());
        }

        public static string EscapeXml(this string value)
        {
            return SecurityElement.Escape(value);
        }
    }
}
