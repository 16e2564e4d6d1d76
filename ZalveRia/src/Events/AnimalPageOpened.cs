using ZalveRia.Models.Animal;
using Prism.Events;

namespace ZalveRia.Events
{
    /// <summary>
    /// The type name differs from AnimalPageSelected.cs; the payload is the Animal.
    /// </summary>
    public class AnimalPageOpened : PubSubEvent<Animal>
    {
    }
}
