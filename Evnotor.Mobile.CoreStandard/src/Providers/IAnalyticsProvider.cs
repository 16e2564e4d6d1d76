namespace Evnotor.Mobile.CoreStandard.Providers
{
    /// <summary>
    /// Provider the interface for Analytics and Crashes
    /// </summary>

    public interface IAnalyticsProvider
    {
        /// <summary>
        /// Calls to track events or errors are expected to come after Start.
        /// </summary>
        void Start();
        /// <summary>
        /// Both flags default to true, so calling with no arguments turns analytics and crash
        /// reporting back on.
        /// </summary>
        void SetEnabled(bool isAnalyticsEnabled = true, bool isCrashesEnabled = true);
        void TrackEvent(BaseAnalyticsEvent baseAnalyticsEvent);
        void TrackError(BaseAnalyticsError baseAnalyticsError);
    }
}
