/*
 * Holds the text constants for analytics setup: seven platform names, the application-name format,
 * and the per-platform secret texts that the App Center provider uses to build its start string.
 */
namespace Evnotor.Mobile.CoreStandard.Consts
{
    public class AnalyticsConsts
    {
        public struct RuntimePlatform
        {
            public const string iOS = "iOS";
            public const string Android = "Android";
            public const string UWP = "UWP";
            public const string macOS = "macOS";
            public const string GTK = "GTK";
            public const string Tizen = "Tizen";
            public const string WPF = "WPF";

        }
        public const string AnalyticsApplicationNamePlaceHolder = "{0}-{1}-{2}Xamarin"; //AnalyticsApplicationNamePlaceHolder ApplicationName{0}){Environment{1}){Platform/RuntimePlatform{2})[OS]Xamarin

        public struct YourAppSecretHere
        {
            public const string iOS = "Your iOS App secret here";
            public const string Android = "Your Android App secret here";
            public const string UWP = "Your UWP App secret here";
        }
        /// <summary>
        /// Uses the same layout as the string that Start interpolates: the running platform's slot
        /// gets the looked-up secret, and the other two slots get the YourAppSecretHere texts.
        /// </summary>
        public const string AppSecretPlaceHolder = "ios={0};android={1};uwp={2}";
    }
}
