// Stand-in for Telerik UI for Xamarin (list view descriptors): group and sort rules by property name, and the selection mode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Telerik.XamarinForms.Common;

namespace Telerik.XamarinForms.DataControls.ListView
{
    public enum SelectionMode
    {
        None,
        Single,
        Multiple
    }

    public abstract class GroupDescriptorBase
    {
        public SortOrder SortOrder { get; set; }

        internal abstract object GetKey(object item);
    }

    public abstract class SortDescriptorBase
    {
        public SortOrder SortOrder { get; set; }

        internal abstract object GetValue(object item);
    }

    public class PropertyGroupDescriptor : GroupDescriptorBase
    {
        public string PropertyName { get; set; }

        internal override object GetKey(object item) => PropertyPath.GetValue(item, PropertyName);
    }

    public class PropertySortDescriptor : SortDescriptorBase
    {
        public string PropertyName { get; set; }

        internal override object GetValue(object item) => PropertyPath.GetValue(item, PropertyName);
    }

    internal static class PropertyPath
    {
        public static object GetValue(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return item;
            }

            foreach (var name in path.Split('.'))
            {
                var property = item?.GetType().GetRuntimeProperty(name);
                item = property?.GetValue(item);
            }

            return item;
        }
    }

    internal class ValueComparer : IComparer<object>
    {
        public static readonly ValueComparer Instance = new ValueComparer();

        public int Compare(object x, object y)
        {
            if (x == null || y == null)
            {
                return x == null ? (y == null ? 0 : -1) : 1;
            }

            if (x.GetType() == y.GetType() && x is IComparable comparable)
            {
                return comparable.CompareTo(y);
            }

            if (IsNumber(x) && IsNumber(y))
            {
                return Convert.ToDouble(x, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(y, CultureInfo.InvariantCulture));
            }

            return StringComparer.CurrentCulture.Compare(x.ToString(), y.ToString());
        }

        private static bool IsNumber(object value) => value is IConvertible && !(value is string) && !(value is DateTime) && !(value is bool) && !(value is char);
    }
}
