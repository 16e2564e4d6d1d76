// Stand-in for Telerik UI for Xamarin (data view): the grouped and sorted items a list view shows.
using System.Collections.Generic;

namespace Telerik.XamarinForms.Common.Data
{
    public interface IDataViewCollection
    {
        IReadOnlyList<object> Items { get; }

        void CollapseAll();

        void ExpandAll();
    }

    public interface IDataGroup
    {
        object Key { get; }

        IReadOnlyList<object> Items { get; }

        bool IsExpanded { get; set; }
    }
}
