/*
 * Records the yield of one numbered milking session on a given date.
 */
using System;

namespace ZalveRia.Models.Animal
{
    public class SessionYield
    {
        public DateTime SessionDate { get; set; }

        public int SessionNumber { get; set; }

        public int Yield { get; set; }

    }
}
