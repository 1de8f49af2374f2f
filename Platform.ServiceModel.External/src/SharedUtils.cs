/*
 * Parses numbers with a fixed en-US culture, so the results don't depend on the machine's culture
 * settings.
 */
using System.Globalization;

namespace Platform.ServiceModel.External
{
    public static class SharedUtils
    {
        private static CultureInfo _formatCulture = new CultureInfo("en-US");

        public static CultureInfo FormatCulture
        {
            get { return _formatCulture; }
        }

        /// <summary>
        /// Returns 0 when parsing fails: "1,234.5" gives 1234.5, while "abc" or null gives 0.
        /// </summary>
        public static double DoubleParseSafe(string possibleDouble)
        {
            double result = 0d;
            double.TryParse(possibleDouble, NumberStyles.Float | NumberStyles.AllowThousands, FormatCulture, out result);
            return result;
        }
    }
}
