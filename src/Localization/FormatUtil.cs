/*
 * Formats sizes with binary units, and dates with the UI culture's short patterns.
 */
using System;
using System.Globalization;

namespace MitaLia.Localization
{
    internal static class FormatUtil
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Shows a size with its unit. The format names the unit of the text: "{@Z}" bytes,
        /// "{@Y}" kilobytes.
        /// </summary>
        internal static string ConvertSize(string size, IFormatProvider provider, string format, CultureInfo culture)
        {
            double value;
            if (!double.TryParse(size, NumberStyles.Float, provider ?? CultureInfo.CurrentCulture, out value))
                return size;
            // Kilobyte input starts one unit up, so "2048" with "{@Y}" becomes 2048 / 1024 = "2
            // MB".
            int unit = format == "{@Y}" ? 1 : 0;
            // Divides by 1024 until the value is under 1024 or the unit is TB; for example "1536"
            // in bytes gives 1.5 and "1.5 KB".
            while (value >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Whole bytes show no decimals; larger units keep up to two.
            return value.ToString(unit == 0 ? "0" : "0.##", culture) + " " + Units[unit];
        }

        internal static string GetLocalizedDate(DateTime date, bool showDate, bool showTime)
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            if (showDate && showTime)
                return date.ToString("g", culture);
            if (showTime)
                return date.ToString("t", culture);
            // With neither flag set, the short date is still shown.
            return date.ToString("d", culture);
        }
    }
}
