/*
 * Normalises abbreviation text so that Latin letters which look like Cyrillic ones count as
 * Cyrillic, and tests whether an abbreviation occurs as a whole token.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VK_Core.Text
{
    public static class CyrNorm
    {
        public static string ToCyrNorm(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // For example " b 1 " becomes "В1" with a Cyrillic В; null or blank input gives an
            // empty string.
            string up = s.Trim().ToUpperInvariant().Replace(" ", "");
            var sb = new StringBuilder(up.Length);
            foreach (char ch in up)
            {
                if (HomoLatToCyr.TryGetValue(ch, out char mapped)) sb.Append(mapped);
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Совпадение аббревиатуры на границе слова (без ложных срабатываний хвоста).</summary>
        public static bool AbbrMatches(string text, string token)
        {
            string t = ToCyrNorm(text);
            string k = System.Text.RegularExpressions.Regex.Escape(ToCyrNorm(token));
            // The token must be bounded by an end of the text or by a character that is not a
            // Latin or Cyrillic capital or a digit, so "В1" matches in "В1-1" but not in "В12".
            var rx = new System.Text.RegularExpressions.Regex($"(^|[^A-ZА-Я0-9]){k}([^A-ZА-Я0-9]|$)");
            return t == k || rx.IsMatch(t);
        }

        private static readonly Dictionary<char, char> HomoLatToCyr = new Dictionary<char, char>
        {
            { 'A','А' }, { 'B','В' }, { 'E','Е' }, { 'K','К' }, { 'M','М' }, { 'H','Н' },
            { 'O','О' }, { 'P','Р' }, { 'C','С' }, { 'T','Т' }, { 'X','Х' }, { 'Y','У' }
        };
    }
}
