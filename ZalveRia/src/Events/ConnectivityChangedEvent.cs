/*
 * Declares a Prism event-aggregator event whose subscribers receive a bool payload.
 */
using Prism.Events;

namespace ZalveRia.Events
{
    public class ConnectivityChangedEvent : PubSubEvent<bool>
    {
    }

}
