/*
 * Adds a substring test with a chosen comparison that reports false for blank sources or when the
 * search throws.
 */
using System;

namespace SavapiHelper
{
    static class StringExtension
    {
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // Whitespace-only sources also return false, even when toCheck is empty.
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }
            // A null toCheck or an undefined comparison value makes IndexOf throw, which ends at
            // the false below.
            try
            {
                return source.IndexOf(toCheck, comp) >= 0;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
