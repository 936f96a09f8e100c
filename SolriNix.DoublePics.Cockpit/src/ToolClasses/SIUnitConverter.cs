/*
 * Writes a quantity with a unit prefix: Convert(2500000, false, 2, "B", " ", null) gives
 * "2.50 MB" (decimal prefixes, steps of 1000); with binary prefixes the steps are 1024 and the
 * prefixes Ki, Mi, ... Values below one step keep no prefix.
 */
using System;
using System.Globalization;

namespace SolriNix.DoublePics.Cockpit
{
	internal static class SIUnitConverter
	{
		private static readonly string[] DecimalPrefixes = { "", "k", "M", "G", "T", "P", "E" };
		private static readonly string[] BinaryPrefixes = { "", "Ki", "Mi", "Gi", "Ti", "Pi", "Ei" };

		public static string Convert(long value, bool binaryPrefixes, int decimals, string unit, string separator, IFormatProvider formatProvider)
		{
			double step = binaryPrefixes ? 1024 : 1000;
			var prefixes = binaryPrefixes ? BinaryPrefixes : DecimalPrefixes;
			double scaled = value;
			int index = 0;

			while (Math.Abs(scaled) >= step && index < prefixes.Length - 1)
			{
				scaled /= step;
				index++;
			}

			return scaled.ToString("N" + (index == 0 ? 0 : decimals), formatProvider ?? CultureInfo.CurrentCulture) + separator + prefixes[index] + unit;
		}
	}
}
