/*
 * Builds the device culture from the Java default locale. It reduces the locale to a code, passes
 * that through CultureInfoMap.GetLocaleCode, and creates a CultureInfo from the result, overriding
 * date patterns for Hebrew. The property is recomputed on every get.
 */
using System;
using ZalveRia.Common;
using ZalveRia.Consts;
using ZalveRia.Providers;

namespace ZalveRia.Droid.Providers
{
    public class AndroidLocaleProvider : ILocaleProvider
    {
        /// <inheritdoc/>
        public System.Globalization.CultureInfo DeviceCultureInfo
        {
            get
            {
                // With a script set, ToString would include it, so only language and country are
                // kept.
                var localeCode = string.IsNullOrEmpty(Java.Util.Locale.Default.Script)
                    ? Java.Util.Locale.Default.ToString()
                    : $"{Java.Util.Locale.Default.Language}_{Java.Util.Locale.Default.Country}";

                localeCode = CultureInfoMap.GetLocaleCode(localeCode);

                System.Globalization.CultureInfo ci;
                try
                {
                    ci = new System.Globalization.CultureInfo(localeCode);
                    // Hebrew cultures get fixed day-first patterns, e.g. 5 March 2024 shows as
                    // 05/03/2024 long and 05/03/24 short.
                    if (!string.IsNullOrEmpty(ci.TwoLetterISOLanguageName) &&
                        ci.TwoLetterISOLanguageName.Equals("he", StringComparison.OrdinalIgnoreCase))
                    {
                        // A fresh DateTimeFormatInfo replaces the whole format, so month and day
                        // names and all other patterns come from its invariant defaults rather
                        // than from Hebrew.
                        ci.DateTimeFormat = new System.Globalization.DateTimeFormatInfo()
                        {
                            LongDatePattern = "dd/MM/yyyy",
                            FullDateTimePattern = "dd/MM/yyyy",
                            ShortDatePattern = "dd/MM/yy"
                        };
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"AndroidLocaleProvider: DeviceCultureInfo error: {e}");
                    // A failure in construction or the Hebrew override yields neutral English; an
                    // exception from the mapping step above is outside the try and not caught.
                    ci = new System.Globalization.CultureInfo("en");
                }

                return ci;
            }
        }
    }
}
