/*
 * Declares a Prism event-aggregator event whose subscribers receive a SettingsEventArgs payload.
 */
using Prism.Events;

namespace ZalveRia.Events
{
    public class SettingsLoadingCompletedEvent : PubSubEvent<SettingsEventArgs>
    {
    }
}
