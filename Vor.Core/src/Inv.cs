/*
 * Formats and parses doubles with invariant culture, round-trip formatting, and a fallback default
 * when parsing fails.
 */
using System.Globalization;

namespace Vor.Core
{
    internal static class Inv
    {
        public static string S(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        public static double D(string s, double def = 0) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
    }
}
