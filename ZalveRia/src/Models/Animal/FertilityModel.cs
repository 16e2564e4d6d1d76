/*
 * Carries an animal's heat-detection data: the heat start, its fertility window and its indicator
 * readings. It also derives a two-day range around the heat start. FertilityModel exposes this
 * data together with a flag that says whether the animal is marked for insemination.
 */
using System;
using System.Collections.Generic;

namespace ZalveRia.Models.Animal
{
    public class FertilityInfo
    {
        public DateTime? HeatStartTime { get; set; }

        public FertilityWindow Window { get; set; }

        public List<HeatIndicator> HeatIndicators { get; set; }

        /// <summary>
        /// One day before the heat start, rounded down to the hour with seconds untouched, so a
        /// 10:37 heat start gives 10:00 the day before. Without a heat start, the range is centred
        /// on the current time, read anew on each access.
        /// </summary>
        public DateTime StartPoint => HeatStartTime != null ? HeatStartTime.Value.AddDays(-1).AddMinutes(-HeatStartTime.Value.AddDays(-1).Minute) : DateTime.Now.AddDays(-1);

        public DateTime EndPoint => HeatStartTime != null ? HeatStartTime.Value.AddDays(1) : DateTime.Now.AddDays(1);

    }

    public class FertilityModel
    {
        public FertilityModel(AnimalInfo info)
        {
            Info = info.Fertility;
            ShowFertility = info.IsForInsemination;

            if (info.Fertility.Window != null)
            {
                Window = info.Fertility.Window;
            }
        }

        public FertilityInfo Info { get; set; }

        public FertilityWindow Window { get; set; }

        public List<HeatIndicator> HeatStartTimes { get; set; }

        public bool ShowFertility { get; set; }
    }
}
