/*
 * Declares a Prism event-aggregator event published without any payload to subscribers.
 */
using Prism.Events;

namespace ZalveRia.Events
{
    public class AnimalsLoadingStartedEvent : PubSubEvent
    {
    }
}
