/*
 * An analytics item with a name, which TrackEvent sends with the merged properties.
 */
namespace Evnotor.Mobile.CoreStandard.Providers
{
    public class BaseAnalyticsEvent : BaseAnalytics
    {
        public string Name { get; set; }

        public BaseAnalyticsEvent(string name)
        {
            this.Name = name;
        }
    }
}
