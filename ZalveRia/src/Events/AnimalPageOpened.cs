/*
 * Declares a Prism event-aggregator event whose subscribers receive an Animal payload.
 */
using ZalveRia.Models.Animal;
using Prism.Events;

namespace ZalveRia.Events
{
    public class AnimalPageOpened : PubSubEvent<Animal>
    {
    }
}
