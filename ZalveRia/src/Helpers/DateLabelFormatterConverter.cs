using System;
using System.Globalization;
using Xamarin.Forms;
using ZalveRia.Models.Animal;

namespace ZalveRia.Helpers
{
    /// <summary>
    /// Builds the heat chart's axis label formatter from the card's fertility info.
    /// </summary>
    public class DateLabelFormatterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is FertilityInfo info ? new DateLabelFormatter(info) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
