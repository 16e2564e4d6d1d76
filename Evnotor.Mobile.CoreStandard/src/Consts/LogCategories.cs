/*
 * Defines string constants for log categories in three groups: common, app-specific and provider
 * entries. Each value is a plain category name of the kind that ILoggerProvider's report methods
 * take as their first argument. Every value in the list is distinct, so a category string maps
 * back to exactly one constant.
 */
namespace Evnotor.Mobile.CoreStandard.Consts
{
    /// <summary>
    /// The class is not static, so it can be instantiated, but an instance carries no state.
    /// Because the members are const, each value is copied into calling assemblies at compile time,
    /// so changing one here needs those callers rebuilt.
    /// </summary>
    public class LogCategories
    {
        //common
        public const string AppMain = "AppMain";
        /// <summary>
        /// Values are free text and need not match their constant names: some contain spaces and
        /// some do not, and BL expands to a longer phrase.
        /// </summary>
        public const string ExitAppProvider = "Exit App Provider";
        public const string Converters = "Converters";
        public const string Views = "Views";
        public const string NfcHelper = "Nfc Helper";
        public const string ViewModels = "View Models";
        public const string BL = "Business Logic";
        public const string ConnectivityProvider = "Connectivity Provider";
        public const string CloudService = "CloudService";
        public const string TextProvider = "TextProvider";
        public const string AzureBlobHelper = "AzureBlobHelper";
        public const string NotificationUtils = "NotificationUtils";
        public const string NotificationSettings = "NotificationSettings";
        public const string Messages = "Messages";

        //app specific
        public const string MainActivity = "Main Activity";
        public const string HTTPService = "HTTP Service";
        public const string DiskPersistenceService = "Disk Persistence Service";
        public const string MobileProviderRegistration = "Mobile Provider Registration";
        public const string LocalServices = "Local Services";
        public const string GCMService = "GCMService";
        public const string FCMService = "FCMService";
        public const string Splash = "Splash";
        public const string Login = "Login";
        public const string Logout = "Logout";
        public const string NotificationsInbox = "Notifications Inbox";
        public const string Settings = "Settings";
        public const string NotificationFormat = "Notification Format";
        public const string NotificationDetails = "Notification Details";
        public const string SelectedNotification = "Selected Notification";
        public const string Navigation = "Navigation";
        public const string AppDelegate = "AppDelegate";
        public const string UnHandled = "UnHandled";
        public const string LogHelper = "LogHelper";
        public const string Renderer = "Renderer";
        public const string Presenters = "Presenters";

        //Providers
        public const string ToastProvider = "Toast Provider";
        public const string MobileEngagementProvider = "Mobile Engagement Provider";
        public const string AppCenterAnalytics = "AppCenter Analytics";
        public const string AppShell = "AppShell";
    }
}
