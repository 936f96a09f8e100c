/*
 * WPF validation rule that accepts only strings Int32.TryParse can read; non-strings fail, and the
 * passed culture is ignored.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace SolriNix.WPF.Controls
{
	public class IntegerOnlyValidationRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
			int ignored;
			return new ValidationResult(Int32.TryParse(value as string, out ignored), "Not a valid integer");
		}
	}
}
