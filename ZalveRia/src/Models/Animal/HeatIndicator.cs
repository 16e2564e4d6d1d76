/*
 * Plain data types for chart points, a fertility window's start and end, and timestamped heat
 * indicator values.
 */
using System;

namespace ZalveRia.Models.Animal
{
    public class DataItem
    {
        public DateTime Category { get; set; }

        public double Value { get; set; }

        public double ValueY { get; set; }
    }

    public class FertilityWindow
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public class HeatIndicator
    {
        public DateTime TimeStamp { get; set; }

        public double Value { get; set; }
    }
}
