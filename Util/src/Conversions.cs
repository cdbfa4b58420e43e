using System;
using System.IO;
using System.Reflection;

namespace Util
{
    public static class TypeConversion
    {
        /// <summary>The value as an int, or null for a database NULL, null or anything else.</summary>
        public static int? IntOrNull(object value)
        {
            if (value == null || value is DBNull)
                return null;
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class Time
    {
        /// <summary>Firefox (and PRTime) stamps count microseconds since 1970-01-01 UTC.</summary>
        public static DateTime FromFirefoxTime(long microseconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(microseconds * 10).ToLocalTime();
        }
    }

    public static class PathExtensions
    {
        /// <summary>
        /// A new, unused file name in folder that tells which method made it, such as
        /// Analyse_3f2a….tmp.
        /// </summary>
        public static string GetTempFileName(string folder, MethodBase method)
        {
            return Path.Combine(folder, $"{method?.Name}_{Guid.NewGuid():N}.tmp");
        }
    }
}
