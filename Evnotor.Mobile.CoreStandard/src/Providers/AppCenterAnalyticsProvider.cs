/*
 * Sends analytics events and handled errors to App Center. Start builds an application name from
 * ApplicationName, Environment and the device platform, looks up that name's secret, and starts
 * App Center with Analytics and Crashes. SetEnabled then switches each service and records flags
 * that TrackEvent and TrackError check before sending. Both tracking methods merge the
 * provider-wide CustomEventProperties with the item's own Properties into string pairs. Start and
 * both tracking methods catch exceptions and report them to the optional logger instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;

namespace Evnotor.Mobile.CoreStandard.Providers
{
    public class AppCenterAnalyticsProvider : IAnalyticsProvider
    {
        /// <summary>
        /// May be null; every use goes through ?., so a missing logger only silences reports.
        /// </summary>
        private readonly ILoggerProvider _loggingService;
        /// <summary>
        /// The setters are protected, so only this class or a derived one can assign these; Start
        /// does nothing while either name is blank.
        /// </summary>
        protected string ApplicationName { get; set; }
        protected string Environment { get; set; }
        protected DevicePlatform RuntimePlatform { get; set; }
        /// <summary>
        /// Shared by every event and error sent through this instance; its entries are merged into
        /// each item's properties.
        /// </summary>
        protected dynamic CustomEventProperties { get; set; }
        /// <summary>
        /// Both flags start false, so TrackEvent and TrackError send nothing until SetEnabled has
        /// been called with true.
        /// </summary>
        public bool IsAnalyticsEnabled { get; private set; }
        public bool IsCrashesEnabled { get; private set; }

        public AppCenterAnalyticsProvider(ILoggerProvider loggerProvider)
        {
            _loggingService = loggerProvider;
            // Read once here; Start and the secret slots use this captured value.
            RuntimePlatform = DeviceInfo.Platform;
            CustomEventProperties = new ExpandoObject();
        }

        public void Start()
        {
            try
            {
                // Without both names no lookup key can be formed, so App Center is left unstarted
                // and nothing is logged.
                if (string.IsNullOrWhiteSpace(ApplicationName) ||
                    string.IsNullOrWhiteSpace(Environment))
                {
                    return;
                }

                // Follows the AnalyticsApplicationNamePlaceHolder layout. For example,
                // ApplicationName App and Environment QA on Android give App-QA-AndroidXamarin,
                // the form the dictionary keys use.
                string appCenterAnalyticsApplicationName = $"{ApplicationName}-{Environment}-{RuntimePlatform}Xamarin";

                if (string.IsNullOrWhiteSpace(appCenterAnalyticsApplicationName))
                {
                    return;
                }

                // Lookup is exact and case-sensitive, and only Android and iOS keys are listed, so
                // a UWP name finds no entry. A duplicate key here would throw when this line runs
                // and land in the catch below.
                var appCenterAppSecretDictionary = new Dictionary<string, string>
                {
                    {"ZalveRia-Alpha-AndroidXamarin", "<app-center-secret>"},
                    {"ZalveRia-Alpha-iOSXamarin", "<app-center-secret>"},
                    {"ZalveRia-Beta-AndroidXamarin", "<app-center-secret>"},
                    {"ZalveRia-Beta-iOSXamarin", "<app-center-secret>"},
                    {"ZalveRia-Development-AndroidXamarin", "<app-center-secret>"},
                    {"ZalveRia-Development-iOSXamarin", "<app-center-secret>"},
                    {"ZalveRia-Integration-AndroidXamarin", "<app-center-secret>"},
                    {"ZalveRia-Integration-iOSXamarin", "<app-center-secret>"},
                    {"ZalveRia-Production-AndroidXamarin", "<app-center-secret>"},
                    {"ZalveRia-Production-iOSXamarin", "<app-center-secret>"},
                    {"ZalveRia-QA-AndroidXamarin", "<app-center-secret>"},
                    {"ZalveRia-QA-iOSXamarin", "<app-center-secret>"},
                    {"CowInfo-Alpha-AndroidXamarin", "<app-center-secret>"},
                    {"CowInfo-Alpha-iOSXamarin", "<app-center-secret>"},
                    {"CowInfo-Beta-AndroidXamarin", "<app-center-secret>"},
                    {"CowInfo-Beta-iOSXamarin", "<app-center-secret>"},
                    {"CowInfo-Development-AndroidXamarin", "<app-center-secret>"},
                    {"CowInfo-Development-iOSXamarin", "<app-center-secret>"},
                    {"CowInfo-Integration-AndroidXamarin", "<app-center-secret>"},
                    {"CowInfo-Integration-iOSXamarin", "<app-center-secret>"},
                    {"CowInfo-Production-AndroidXamarin", "<app-center-secret>"},
                    {"CowInfo-Production-iOSXamarin", "<app-center-secret>"},
                    {"CowInfo-QA-AndroidXamarin", "<app-center-secret>"},
                    {"CowInfo-QA-iOSXamarin", "<app-center-secret>"},
                    {"Notifications-Alpha-AndroidXamarin", "<app-center-secret>"},
                    {"Notifications-Alpha-iOSXamarin", "<app-center-secret>"},
                    {"Notifications-Beta-AndroidXamarin", "<app-center-secret>"},
                    {"Notifications-Beta-iOSXamarin", "<app-center-secret>"},
                    {"Notifications-Development-AndroidXamarin", "<app-center-secret>"},
                    {"Notifications-Development-iOSXamarin", "<app-center-secret>"},
                    {"Notifications-Integration-AndroidXamarin", "<app-center-secret>"},
                    {"Notifications-Integration-iOSXamarin", "<app-center-secret>"},
                    {"Notifications-Production-AndroidXamarin", "<app-center-secret>"},
                    {"Notifications-Production-iOSXamarin", "<app-center-secret>"},
                    {"Notifications-QA-AndroidXamarin", "<app-center-secret>"},
                    {"Notifications-QA-iOSXamarin", "<app-center-secret>"},
                    {"SynergyTechnician-Development-AndroidXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Alpha-AndroidXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Alpha-iOSXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Beta-AndroidXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Beta-iOSXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Development-AndroidXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Development-iOSXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Integration-AndroidXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Integration-iOSXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Production-AndroidXamarin", "<app-center-secret>"},
                    {"SynergyOperator-Production-iOSXamarin", "<app-center-secret>"},
                    {"SynergyOperator-QA-AndroidXamarin", "<app-center-secret>"},
                    {"SynergyOperator-QA-iOSXamarin", "<app-center-secret>"}
                };

                // An unknown name ends Start quietly, with no log entry and App Center not
                // started.
                if (!appCenterAppSecretDictionary.TryGetValue(appCenterAnalyticsApplicationName,
                    out var appCenterAppSecret))
                {
                    return;
                }

                // Only the running platform's slot receives the looked-up secret; the other slots
                // keep the YourAppSecretHere texts.
                var appCenterAppSecretIOS = RuntimePlatform == DevicePlatform.iOS
                    ? appCenterAppSecret
                    : Consts.AnalyticsConsts.YourAppSecretHere.iOS;
                var appCenterAppSecretAndroid = RuntimePlatform == DevicePlatform.Android
                    ? appCenterAppSecret
                    : Consts.AnalyticsConsts.YourAppSecretHere.Android;
                var appCenterAppSecretUwp = RuntimePlatform == DevicePlatform.UWP
                    ? appCenterAppSecret
                    : Consts.AnalyticsConsts.YourAppSecretHere.UWP;

                // Matches AnalyticsConsts.AppSecretPlaceHolder, the per-platform secret form that
                // App Center's start call accepts.
                var appCenterAppSecretPlaceHolder = $"ios={appCenterAppSecretIOS};android={appCenterAppSecretAndroid};uwp={appCenterAppSecretUwp}";

                AppCenter.Start(appCenterAppSecretPlaceHolder, typeof(Analytics), typeof(Crashes)); //Remark: Analytics.SetEnabledAsync(true) and Crashes.SetEnabledAsync(true) can be set in number of ways. Here we want them enabled, this is why we prefer the AppCenter.Start over the same configurable via Crashes or/and Analytics only.
                // Logged only after AppCenter.Start returns without throwing.
                _loggingService?.ReportVerbose("AppCenter Analytics",
                    $"AppCenter Analytics started: ApplicationName = {ApplicationName}, Environment = {Environment}, RuntimePlatform = {RuntimePlatform}, AnalyticsAppName = {appCenterAnalyticsApplicationName}");
            }
            catch (Exception exception)
            {
                // Any failure, including a duplicate dictionary key or an exception from the SDK,
                // is reported and swallowed, so the caller never sees it.
                _loggingService?.ReportError("AppCenter Analytics", exception);
            }
        }

        /// <summary>
        /// With the defaults, both services are switched on and both flags become true.
        /// </summary>
        public void SetEnabled(bool isAnalyticsEnabled = true, bool isCrashesEnabled = true)
        {
            // The returned tasks are not awaited, so the flags change at once while the SDK may
            // still be applying the change. This method has no catch, so an exception from these
            // calls reaches the caller.
            Analytics.SetEnabledAsync(isAnalyticsEnabled);
            IsAnalyticsEnabled = isAnalyticsEnabled;

            Crashes.SetEnabledAsync(isCrashesEnabled);
            IsCrashesEnabled = isCrashesEnabled;
        }

        /// <summary>
        /// A null baseAnalyticsEvent, or properties that are not ExpandoObjects, throws inside the
        /// try and is only logged.
        /// </summary>
        public void TrackEvent(BaseAnalyticsEvent baseAnalyticsEvent)
        {
            try
            {
                if (!IsAnalyticsEnabled)
                {
                    return;
                }
                // Values become strings via ToString, e.g. an int 5 becomes "5". A null value
                // throws, and the event is dropped.
                IDictionary<string, string> customEventProperties = DynamicExtensions.UnionToDictionary(CustomEventProperties, baseAnalyticsEvent.Properties); // Union both dynamic objects properties
                Analytics.TrackEvent(baseAnalyticsEvent.Name, customEventProperties); // Name; Properties
            }
            catch (Exception exception)
            {
                _loggingService?.ReportError("AppCenter Analytics", exception);
            }
        }

        public void TrackError(BaseAnalyticsError baseAnalyticsError)
        {
            try
            {
                // Checks IsCrashesEnabled, not IsAnalyticsEnabled, so errors still go out when
                // only analytics is off.
                if (!IsCrashesEnabled)
                {
                    return;
                }
                IDictionary<string, string> customEventProperties = DynamicExtensions.UnionToDictionary(CustomEventProperties, baseAnalyticsError.Properties); // Union both dynamic objects properties
                // The same property merge as in TrackEvent applies; the empty array means no
                // attachments are sent.
                Crashes.TrackError(baseAnalyticsError.Exception, customEventProperties, new ErrorAttachmentLog[] { }); //Exception; Properties; Attachments
            }
            catch (Exception exception)
            {
                _loggingService?.ReportError("AppCenter Analytics", exception);
            }
        }
    }
}
