using Prism.Events;

namespace ZalveRia.Events
{
    /// <summary>
    /// The type name differs from ConnectionChangedEvent.cs; the payload is a bool.
    /// </summary>
    public class ConnectivityChangedEvent : PubSubEvent<bool>
    {
    }

}
