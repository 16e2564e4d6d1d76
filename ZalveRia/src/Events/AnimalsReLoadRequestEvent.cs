using Prism.Events;

namespace ZalveRia.Events
{
    /// <summary>
    /// The type name differs from RefreshEvent.cs; subscribe by this name.
    /// </summary>
    public class AnimalsReLoadRequestEvent : PubSubEvent
    {
    }
}
