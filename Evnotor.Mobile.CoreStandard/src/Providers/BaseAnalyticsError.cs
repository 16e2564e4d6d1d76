/*
 * An analytics item wrapping an exception, which TrackError passes to App Center with the merged
 * properties.
 */
using System;

namespace Evnotor.Mobile.CoreStandard.Providers
{
    public class BaseAnalyticsError : BaseAnalytics
    {
        public Exception Exception { get; set; }

        public BaseAnalyticsError(Exception exception)
        {
            this.Exception = exception;
        }
    }
}
