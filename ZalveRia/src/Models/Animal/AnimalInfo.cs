/*
 * Extends Animal with card details: suspected illnesses, lactation and yield figures, day counts
 * for pregnancy, insemination and dry time, codes, calving detection times and fertility data.
 * Every number and date except LactationNumber is nullable, so a missing value can be told from
 * zero; the lists and Fertility start as null.
 */
using System;
using System.Collections.Generic;
using AnimalInfo.Core.Entities;

namespace ZalveRia.Models.Animal
{
    public class AnimalInfo : Animal
    {
        public List<AnimalIllness> SuspectedIllnesses { get; set; }

        public int? DaysInMilk { get; set; }

        public int LactationNumber { get; set; }

        public double? Yield { get; set; }

        public double? AverageYield { get; set; }

        public int? DaysInPregnant { get; set; }

        public int? DaysAfterInsemination { get; set; }

        public int? DryDays { get; set; }

        public DateTime? ExcpectedCalvingDate { get; set; }

        public int? AgeInMonths { get; set; }

        public int? NumberOfInseminations { get; set; }

        public List<string> Codes { get; set; }

        public GynecologicalStatus GynecologicalStatusCode { get; set; }

        public DateTime? ProlongCalvingDetectionTime { get; set; }

        public DateTime? CalvingDetectionTime { get; set; }

        public FertilityInfo Fertility { get; set; }

        public bool IsForInsemination { get; set; }
    }
}
