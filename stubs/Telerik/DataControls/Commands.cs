// Stand-in for Telerik UI for Xamarin (list view commands): what the tap and selection-changed commands receive.
using System.Collections;

namespace Telerik.XamarinForms.DataControls.ListView.Commands
{
    public class ItemTapCommandContext
    {
        public ItemTapCommandContext(object item)
        {
            Item = item;
        }

        public object Item { get; }
    }

    public class SelectionChangedCommandContext
    {
        internal SelectionChangedCommandContext(IList newItems, IList oldItems)
        {
            NewItems = newItems;
            OldItems = oldItems;
        }

        public IList NewItems { get; }

        public IList OldItems { get; }
    }
}
