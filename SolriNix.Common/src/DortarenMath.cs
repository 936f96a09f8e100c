/*
 * Number base conversion: a value becomes its digits in a given base (most significant first,
 * padded with zero digits to a minimum count), and digits become text through an alphabet.
 */
using System.Collections.Generic;

namespace SolriNix.Common
{
	public static class DortarenMath
	{
		public static int[] ToBase(ushort numberBase, ulong value, int minDigits)
		{
			var digits = new List<int>();
			do
			{
				digits.Insert(0, (int)(value % numberBase));
				value /= numberBase;
			}
			while (value > 0);

			while (digits.Count < minDigits)
			{
				digits.Insert(0, 0);
			}

			return digits.ToArray();
		}

		public static string ToBase(int[] digits, string alphabet, int minDigits)
		{
			var chars = new char[System.Math.Max(digits.Length, minDigits)];
			var padding = chars.Length - digits.Length;
			for (var i = 0; i < chars.Length; i++)
			{
				chars[i] = i < padding ? alphabet[0] : alphabet[digits[i - padding]];
			}

			return new string(chars);
		}
	}
}
