using System;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using Telerik.XamarinForms.Chart;

namespace ZalveRia.Helpers
{
    /// <summary>
    /// Chart axis labels that print the hour, except at the tick just before a recent heat start.
    /// </summary>
    public class DateLabelFormatter : LabelFormatterBase<DateTime>
    {
        private readonly FertilityInfo _fertilityInfo;

        public DateLabelFormatter(FertilityInfo fertilityInfo)
        {
            _fertilityInfo = fertilityInfo;
        }

        public override string FormatTypedValue(DateTime value)
        {
            // The heat start must be under 24 hours old, and the tick must fall 0 to 60 minutes
            // before it, both bounds exclusive. For example, a 13:00 tick with heat starting at
            // 13:37 matches, but a tick at exactly 13:37 does not.
            if(_fertilityInfo.HeatStartTime.HasValue && (DateTime.Now - _fertilityInfo.HeatStartTime.Value).TotalHours < 24 && (_fertilityInfo.HeatStartTime.Value - value).TotalMinutes < 60 && (_fertilityInfo.HeatStartTime.Value - value).TotalMinutes > 0)
            {
                return AppResources.HeatStarted;
            }
            // Minutes are dropped, so 13:45 shows as "13:00".
            return $"{value.Hour}:00";
        }
    }
}
