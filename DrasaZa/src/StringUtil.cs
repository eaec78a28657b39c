/*
 * Provides string helpers for splitting at a token, prepending or appending text once or
 * repeatedly, taking the text after the last delimiter, and removing a prefix. The repeated forms
 * build the repetition with _StringMultiplier and then call the single-copy form;
 * PListSerialization uses the repeated prepend for its tab indentation.
 */
using System;

namespace DrasaZa
{
    public static class StringUtil
    {
        /// <summary>
        /// Splits at the first ordinal match and trims the whitespace next to the token. For
        /// example, "key = value" with "=" gives ("key", "value"). A missing token throws.
        /// </summary>
        public static (string, string) SplitAtToken(this string input, string token)
        {
            var pos = input.IndexOf(token, StringComparison.Ordinal);
            if (pos < 0) { throw new Exception("Token not found in input string"); }

            var left = input.Substring(0, pos).TrimEnd();
            var right = input.Substring(pos + token.Length).TrimStart();
            return (left, right);
        }

        public static string StringByAppendingPathComponent(string baseString, string appendString)
        {
            return null;
        }

        public static string StringByPrependingString(string baseString, string prependString)
        {
            return baseString.Insert(0, prependString);
        }

        public static string StringByAppendingString(string baseString, string appendString)
        {
            return baseString.Insert(baseString.Length, appendString);
        }

        /// <summary>
        /// An nTimes of 0 or less prepends nothing, which keeps the -1 compact level in
        /// PListSerialization unindented.
        /// </summary>
        public static string StringByPrependingString(string baseString, string prependString, int nTimes)
        {
            var prependStringMultiple = _StringMultiplier(prependString, nTimes);
            return StringByPrependingString(baseString, prependStringMultiple);
        }

        public static string StringByAppendingString(string baseString, string appendString, int nTimes)
        {
            var appendStringMultiple = _StringMultiplier(appendString, nTimes);
            return StringByAppendingString(baseString, appendStringMultiple);
        }

        /// <summary>
        /// For example, "a/b/c" with "/" gives "c"; without the delimiter the whole string comes
        /// back.
        /// </summary>
        public static string LastComponentWithDelimiter(this string theString, string delimiter)
        {
            var delimiterIndex = theString.LastIndexOf(delimiter);
            if (delimiterIndex != -1)
            {
                return theString.Substring(delimiterIndex + delimiter.Length);
            }
            else
            {
                return theString;
            }
        }

        /// <summary>
        /// Removes the prefix once: "abab" with "ab" gives "ab"; a string lacking the prefix is
        /// returned as is.
        /// </summary>
        public static string StringByDeletingPrefix(string theString, string thePrefix)
        {
            if (theString.StartsWith(thePrefix))
            {
                return theString.Substring(thePrefix.Length, theString.Length - thePrefix.Length);
            }
            else
            {
                return theString;
            }
        }

        /// <summary>
        /// The post-decrement test fails at once for 0 or negative counts, so the result is "".
        /// </summary>
        private static string _StringMultiplier(string theString, int nTimes)
        {
            string buildString = "";
            while (nTimes-- > 0)
            {
                buildString = buildString.Insert(0, theString);
            }
            return buildString;
        }
    }
}
