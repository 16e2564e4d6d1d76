/*
 * Declares a Prism event-aggregator event whose subscribers receive a HomeViewModel payload.
 */
using ZalveRia.Models.Animal;
using ZalveRia.ViewModels;
using Prism.Events;

namespace ZalveRia.Events
{
    public class TabbedPageChanged : PubSubEvent<HomeViewModel>
    {
    }
}
