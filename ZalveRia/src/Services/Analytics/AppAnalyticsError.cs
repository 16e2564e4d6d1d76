/*
 * Analytics error type that wraps an exception and is passed to AppAnalyticsService.TrackError
 * through its BaseAnalyticsError base.
 */
using System;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Providers;
namespace ZalveRia.Services.Analytics
{
    public class AppAnalyticsError : BaseAnalyticsError
    {
        public AppAnalyticsError(Exception exception) : base(exception)
        {
        }
    }
}
