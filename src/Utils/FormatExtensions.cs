using System.Globalization;

namespace BelsaRen.Utils
{
    public static class FormatExtensions
    {
        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB" };

        /// <summary>
        /// A byte count as a short text with at most two decimals, e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string ToShortFormatSize(this double bytes)
        {
            var unit = 0;
            while (bytes >= 1024 && unit < SizeUnits.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }

            return bytes.ToString("0.##", CultureInfo.InvariantCulture) + " " + SizeUnits[unit];
        }
    }
}
