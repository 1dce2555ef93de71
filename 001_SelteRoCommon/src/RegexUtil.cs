using System.Text.RegularExpressions;

namespace SelteRo.Common
{
    public static class RegexUtil
    {
        private static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>
        /// Whether the text is one e-mail address: "name@domain.tld", without white space.
        /// </summary>
        public static bool IsEmail(string text) => !string.IsNullOrEmpty(text) && Email.IsMatch(text.Trim());
    }
}
