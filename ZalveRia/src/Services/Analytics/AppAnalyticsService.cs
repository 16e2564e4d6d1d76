/*
 * Wraps the analytics service so that starting it and sending events or errors never throws to the
 * caller. Each failure goes to the logging service under the label "AppCenter Analytics" instead.
 * The constructor runs start-up at once, so an instance can track as soon as it exists.
 */
using System;
using Evnotor.Mobile.CoreStandard.Providers;
using Evnotor.Mobile.CoreStandard.Services;

namespace ZalveRia.Services.Analytics
{
    public class AppAnalyticsService
    {
        private readonly AnalyticsService _analyticsService;
        private readonly LoggingService _loggingService;



        public AppAnalyticsService(AnalyticsService analyticsService, LoggingService loggingService)
        {
            _analyticsService = analyticsService;
            _loggingService = loggingService;
            // Runs during construction, and a start-up failure is logged as fatal rather than
            // thrown, so construction still completes.
            Init();
        }

        private void Init()
        {
            try
            {
                // Start is called before SetEnabled, and a null analytics service skips both calls
                // silently.
                _analyticsService?.Start();
                _analyticsService?.SetEnabled();
            }
            catch (Exception e)
            {
                _loggingService?.ReportFatal("AppCenter Analytics",
                    e);
            }
        }

        public void TrackEvent(BaseAnalyticsEvent baseAnalyticsEvent)
        {
            try
            {
                _analyticsService?.TrackEvent(baseAnalyticsEvent);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("AppCenter Analytics"
                    , e);
            }
        }

        public void TrackError(BaseAnalyticsError baseAnalyticsError)
        {
            try
            {
                _analyticsService?.TrackError(baseAnalyticsError);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("AppCenter Analytics"
                    , e);
            }
        }
    }
}
