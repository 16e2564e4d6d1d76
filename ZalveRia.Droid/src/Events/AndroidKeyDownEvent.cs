/*
 * Prism publish-subscribe event that carries one typed character to subscribers.
 */
using Prism.Events;

namespace ZalveRia.Droid.Events
{
    public class AndroidKeyDownEvent : PubSubEvent<char>
    {
    }
}
