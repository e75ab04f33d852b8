/*
 * Builds search keys that ignore accents, case and surrounding whitespace. Normalize decomposes
 * the text, drops combining marks, uppercases with the invariant culture and recomposes, so " Café
 * " becomes "CAFE". ContainsNormalized normalizes only the source and expects the search term to
 * be normalized already.
 */
using System;
using System.Globalization;
using System.Text;

namespace alteNor.Helpers
{
    /// <summary>
    /// Strips combining marks (diacritics), then uppercases for comparison.
    /// </summary>
    public static class SearchTextNormalizer
    {
        public static string Normalize(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string nfd = text.Trim().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(nfd.Length);
            foreach (char c in nfd)
            {
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
                {
                    continue;
                }

                sb.Append(char.ToUpperInvariant(c));
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static bool ContainsNormalized(string? source, string normalizedSearch)
        {
            // An empty term matches every source, including null.
            if (string.IsNullOrEmpty(normalizedSearch))
            {
                return true;
            }

            return Normalize(source).Contains(normalizedSearch, StringComparison.Ordinal);
        }
    }
}
