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
    }
}
