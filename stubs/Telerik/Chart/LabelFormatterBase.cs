// Stand-in for Telerik UI for Xamarin (chart label formatter): turns an axis value into its label text.
using System;
using System.Globalization;

namespace Telerik.XamarinForms.Chart
{
    public abstract class LabelFormatterBase<T>
    {
        public abstract string FormatTypedValue(T value);

        public string FormatValue(object value)
        {
            return FormatTypedValue(value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }
    }
}
