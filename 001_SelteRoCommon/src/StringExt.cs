using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SelteRo.Common
{
    /// <summary>
    /// Some String extensions, to make writing code more elegant.
    /// </summary>
    public static class StringExt
    {
        /// <summary>TruncateTo
        /// Truncate a string to a maximum length.
        /// </summary>
        /// <param name="value">The string that will be truncated</param>
        /// <param name="maxLength">The number of maximum characters allowed in the returned string</param>
        /// <returns>A string, truncated if it was longer than maxLength</returns>
        /// <example>string result = "Some very long value".TruncateTo(10); //result will be "Some very ".</example>
        public static string TruncateTo(this string value, int maxLength)
        {
            // Null and empty input come back unchanged rather than as an empty string, so callers
            // must still handle null.
            if (string.IsNullOrEmpty(value))
                return value;

            // A negative maxLength throws from Substring; zero yields an empty string for any
            // non-empty input.
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        /// <summary>
        /// Converts a string to a <see cref="System.IO.Stream" />
        /// </summary>
        /// <param name="str">A string</param>
        /// <returns>A <see cref="MemoryStream" /> instance</returns>
        public static Stream AsStream(this string str)
        {
            // Null is treated as an empty string, giving a zero-length stream rather than an
            // exception.
            return new MemoryStream(Encoding.UTF8.GetBytes(str ?? ""));
        }

        /// <summary>
        /// Converts a string to a <see cref="System.IO.Stream" />, including an encoding parameter
        /// </summary>
        /// <param name="str">A string</param>
        /// <param name="encoding">An encoding instance</param>
        /// <returns>A <see cref="MemoryStream" /> instance</returns>
        public static Stream AsStream(this string str, Encoding encoding)
        {
            return new MemoryStream(encoding.GetBytes(str ?? ""));
        }

        /// <summary>
        /// Splits given value into string array based on given char splitter and removed extra whitespaces
        /// </summary>
        /// <param name="str">Value for split</param>
        /// <param name="separator">Chars for split by</param>
        /// <param name="options">Enumeration if empty entries should be removed</param>
        /// <returns></returns>
        public static string[] SplitAndTrim(this string str, char[] separator, StringSplitOptions options)
        {
            // Trimming happens after the split, so entries holding only whitespace survive Split's
            // own empty-entry removal and must be filtered again below.
            return str.Split(separator, options).Select(p => p.Trim()).EnforceStringSplitOptions(options).ToArray();
        }

        /// <summary>
        /// Splits given value into string array based on given char splitter, removed extra whitespaces and then trimms some char from it as a bonus
        /// </summary>
        /// <param name="str">Value for split</param>
        /// <param name="separator">Chars for split by</param>
        /// <param name="options">Enumeration if empty entries should be removed</param>
        /// <param name="trimChars">Chars for trim after split</param>
        /// <returns></returns>
        public static string[] SplitAndTrim(this string str, char[] separator, StringSplitOptions options, params char[] trimChars)
        {
            // Unlike the overload above, only the given trimChars are removed, so whitespace stays
            // unless it is listed among them.
            return str.Split(separator, options).Select(p => p.Trim(trimChars)).EnforceStringSplitOptions(options).ToArray();
        }

        private static IEnumerable<string> EnforceStringSplitOptions(this IEnumerable<string> col, StringSplitOptions options)
        {
            // Applied after trimming so that RemoveEmptyEntries also drops pieces that became
            // empty only by trimming, e.g. " a , ,b" gives "a" and "b".
            if (options == StringSplitOptions.RemoveEmptyEntries)
                return col.Where(p => !string.IsNullOrEmpty(p));
            else
                return col;
        }

        /// <summary>
        /// Splits given value into blocks of given size
        /// </summary>
        /// <param name="str">Value to split</param>
        /// <param name="blockSize">The size of each block after the split</param>
        /// <returns></returns>
        public static IEnumerable<string> SplitIntoBlocks(this string str, int blockSize)
        {
            // A blockSize of zero or less never advances the offset, so the loop would not end;
            // null input throws on Length.
            for (var offset = 0; offset < str.Length; offset += blockSize)
            {
                // The last block takes only what remains: 10 characters in blocks of 4 give 4, 4
                // and 2.
                var size = Math.Min(blockSize, str.Length - offset);
                yield return str.Substring(offset, size);
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use string.Join instead")]
        public static string Join(string separator, IEnumerable<string> value)
        {
            // Count() walks the whole sequence, and First() and Skip() walk it again, so a lazy
            // sequence is enumerated several times.
            if (value == null || value.Count() == 0)
                return "";

            var sb = new StringBuilder();
            sb.Append(value.First());
            foreach (var item in value.Skip(1))
                sb.AppendFormat("{0}{1}", separator, item);

            return sb.ToString();
        }
    }
}
