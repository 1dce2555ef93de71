/*
 * Turns a display name into an identifier by replacing runs of disallowed characters, trimming and
 * dropping leading digits.
 */
using System;
using System.Text.RegularExpressions;

namespace SelteRo.Common {
	public static class IdUtil {
		private static Regex _regexGenerateIdAllowNumbers = new Regex("[^a-z0-9]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static Regex _regexGenerateIdDontAllowNumbers = new Regex("[^a-z]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Trimming happens before digits are removed. With numbers allowed and '_', "2 Big Cats!"
		/// becomes "2_Big_Cats_", then "2_Big_Cats", then "_Big_Cats".
		/// </summary>
		public static string GenerateFromName(string name, bool bLower, bool numbersAllowed, char spaceReplacement = '_') {
			var res = (numbersAllowed ? _regexGenerateIdAllowNumbers : _regexGenerateIdDontAllowNumbers)
				.Replace(name, spaceReplacement.ToString())
				.Trim(' ', spaceReplacement)
				.TrimStart('1', '2', '3', '4', '5', '6', '7', '8', '9', '0');

			if (bLower)
				res = res.ToLower();
			return res;
		}
	}
}
