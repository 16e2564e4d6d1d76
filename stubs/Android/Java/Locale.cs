// Stand-in for Xamarin.Android (Java.Util.Locale): the device's locale, from DEVICE_LOCALE (Java text such as iw_IL or zh_CN_#Hans) or else this machine's culture.
using System.Globalization;

namespace Java.Util
{
    /// <summary>
    /// Holds a locale's language, country, variant and script in Java's underscore text form; the
    /// default is parsed from the DEVICE_LOCALE variable or else the installed UI culture.
    /// </summary>
    public sealed class Locale
    {
        private static Locale _default;

        /// <summary>
        /// Null arguments become empty here, where Java's Locale throws NullPointerException.
        /// </summary>
        public Locale(string language, string country = "", string variant = "")
            : this(language, country, variant, "")
        {
        }

        private Locale(string language, string country, string variant, string script)
        {
            Language = LegacyLanguage((language ?? string.Empty).ToLowerInvariant());
            Country = (country ?? string.Empty).ToUpperInvariant();
            Variant = variant ?? string.Empty;
            Script = script ?? string.Empty;
        }

        public static Locale Default
        {
            get => _default ?? FromDevice();
            set => _default = value;
        }

        public string Language { get; }

        public string Country { get; }

        public string Variant { get; }

        public string Script { get; }

        public override string ToString()
        {
            var text = Language;
            if (Country.Length > 0 || Variant.Length > 0 || Script.Length > 0)
            {
                text += "_" + Country;
            }

            if (Variant.Length > 0)
            {
                text += "_" + Variant;
            }

            if (Script.Length > 0)
            {
                text += "_#" + Script;
            }

            return text;
        }

        private static Locale FromDevice()
        {
            var setting = System.Environment.GetEnvironmentVariable("DEVICE_LOCALE");
            if (!string.IsNullOrWhiteSpace(setting))
            {
                return Parse(setting.Trim());
            }

            var culture = CultureInfo.InstalledUICulture;
            if (string.IsNullOrEmpty(culture.Name))
            {
                return new Locale("en", "US");
            }

            return Parse(culture.Name);
        }

        private static Locale Parse(string text)
        {
            var script = string.Empty;
            var hash = text.IndexOf("_#");
            if (hash >= 0)
            {
                script = text.Substring(hash + 2);
                text = text.Substring(0, hash);
            }

            var parts = text.Replace('-', '_').Split('_');
            var language = parts[0];
            var country = string.Empty;
            var variant = string.Empty;
            for (var i = 1; i < parts.Length; i++)
            {
                var part = parts[i];
                if (i == 1 && part.Length == 4 && script.Length == 0 && parts.Length > 2)
                {
                    script = char.ToUpperInvariant(part[0]) + part.Substring(1).ToLowerInvariant();
                }
                else if (country.Length == 0 && (part.Length == 2 || part.Length == 3))
                {
                    country = part;
                }
                else if (part.Length > 0)
                {
                    variant = part;
                }
            }

            return new Locale(language, country, variant, script);
        }

        private static string LegacyLanguage(string language)
        {
            switch (language)
            {
                case "he":
                    return "iw";
                case "id":
                    return "in";
                case "yi":
                    return "ji";
                default:
                    return language;
            }
        }
    }
}
