/*
 * Passes start, enable, event and error calls straight to the analytics provider given at
 * construction; if that provider is null, every call silently does nothing.
 */
using Evnotor.Mobile.CoreStandard.Providers;

namespace Evnotor.Mobile.CoreStandard.Services
{
    public class AnalyticsService
    {
        private readonly IAnalyticsProvider _analyticsProvider;

        public AnalyticsService(IAnalyticsProvider analyticsProvider)
        {
            _analyticsProvider = analyticsProvider;
        }

        public void Start()
        {
            _analyticsProvider?.Start();
        }

        public void SetEnabled()
        {
            // Both flags are always passed as true; what they switch is up to the provider.
            _analyticsProvider?.SetEnabled(true, true);
        }

        public void TrackEvent(BaseAnalyticsEvent baseAnalyticsEvent)
        {
            _analyticsProvider?.TrackEvent(baseAnalyticsEvent);
        }

        public void TrackError(BaseAnalyticsError baseAnalyticsError)
        {
            _analyticsProvider?.TrackError(baseAnalyticsError);
        }
    }
}
