/*
 * Splits on '_' or '-', lowercases the language, maps the old codes iw, in and ji to he, id and
 * yi, and uppercases the region; blank or separator-only input such as "__" yields null.
 */
using System;

namespace ZalveRia.Common
{
    /// <summary>
    /// Turns Java locale text (e.g. "en_US", "iw_IL", "zh_CN") into a .NET culture name (e.g. "en-US", "he-IL", "zh-CN").
    /// </summary>
    public static class CultureInfoMap
    {
        public static string GetLocaleCode(string localeCode)
        {
            if (string.IsNullOrWhiteSpace(localeCode))
            {
                return null;
            }

            var parts = localeCode.Trim().Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }

            var language = parts[0].ToLowerInvariant();
            switch (language)
            {
                case "iw":
                    language = "he";
                    break;
                case "in":
                    language = "id";
                    break;
                case "ji":
                    language = "yi";
                    break;
            }

            // Parts after the second are dropped and a "#" part is not a region, so "en_us_POSIX"
            // gives "en-US" and "zh_#Hans" gives "zh".
            return parts.Length > 1 && !parts[1].StartsWith("#") ? $"{language}-{parts[1].ToUpperInvariant()}" : language;
        }
    }
}
