/*
 * Named analytics event that stores an action status in the property bag of its BaseAnalyticsEvent
 * base, for AppAnalyticsService.TrackEvent.
 */
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Providers;

namespace ZalveRia.Services.Analytics
{
    internal class AppAnalyticsEvent : BaseAnalyticsEvent
    {
        public AppAnalyticsEvent(string name, string actionStatus) : base(name)
        {
            Properties.ActionStatus = actionStatus;
        }

        /// <summary>
        /// Write-only, so the status can be replaced after construction but not read back here.
        /// </summary>
        public string ActionStatus { set => Properties.ActionStatus = value; }
    }
}
