/*
 * Formats a byte count for display by dividing by 1024 until it fits a unit, stopping at TB.
 */
using System.Globalization;

namespace AspisGuard.Core {
    public static class SystemInfo {
        /// <summary>"0 B", "512 B", "1.5 KB", "3.2 MB", "1.1 GB".</summary>
        public static string FormatBytes(long bytes) {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            // For example, 1536 is divided once to give 1.5 with unit KB, which is shown as "1.5
            // KB".
            while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
            // Values under 1024, including negative ones, keep the exact integer.
            if (unit == 0) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
