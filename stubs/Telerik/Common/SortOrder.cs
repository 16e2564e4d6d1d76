// Stand-in for Telerik UI for Xamarin (common): the sort direction used by group and sort descriptors.
namespace Telerik.XamarinForms.Common
{
    public enum SortOrder
    {
        Ascending,
        Descending
    }
}
