namespace Calmezo
{
    using System.Globalization;

    public static class StringExtensions
    {
        public static bool IsEmptyOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Returns null when the text does not parse as a number.
        /// </summary>
        public static int? ToInt(this string value)
        {
            int result;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            return null;
        }
    }
}
