/*
 * Declares a Prism event-aggregator event whose subscribers receive a string payload.
 */
using Prism.Events;

namespace ZalveRia.Events
{
    public class NfcTagDiscoveredEvent : PubSubEvent<string>
    {
    }
}
