/*
 * Turns one AnimalInfo record into display strings for a three-box animal summary, along with
 * calving, fertility, suspected-illness and code data. The constructor builds the sub-models and
 * sets the code fields first. It then switches on the animal status to fill each box's main and
 * lower text from localized resources. Only the milking case also computes a milk trend. Every
 * property is set in the constructor, so the object is a snapshot of the record at that moment.
 */
using System.Linq;
using ZalveRia.Helpers;
using ZalveRia.Resources.Translations;
using System;

namespace ZalveRia.Models.Animal
{
    public class AnimalInfoModel
    {
        public AnimalInfoModel(AnimalInfo info, AnimalType systemAnimalType)
        {
            // With no record, every property keeps its default: strings and sub-models stay null
            // and HasCodes stays false.
            if (info == null)
            {
                return;
            }

            Calving = new CalvingModel(info, systemAnimalType);
            Fertility = new FertilityModel(info);
            // Anestrus entries are filtered out before the suspected-illness model sees the list.
            SuspectedIllness = new SuspectedIllnessModel(info.SuspectedIllnesses.Where(s=>s.Type != IllnessType.Anestrus).ToList());
            SetCodes(info);

            // Only Milk, Dry and the three heifer statuses are handled; any other status leaves
            // all six box strings null and MilkTrend at its default.
            switch (info.AnimalStatus)
            {
                case FenvelioAnimalStatus.Milk:
                {
                    if (info.DaysInMilk.HasValue)
                    {
                        FirstBoxMainInfo = string.Format(" {0} {1}", info.DaysInMilk, AppResources.DIM);
                    }
                    else
                    {
                        FirstBoxMainInfo = $"-- {AppResources.DIM}";
                    }
                    // The resource key is built from the lactation number, so lactation 2 looks up
                    // "Lactation2", and a missing number gives the key "Lactation".
                    FirstBoxLowerInfo = ResourceManagerHelper.GetString($"Lactation{info.LactationNumber}");

                    // A missing or zero yield shows "--"; otherwise one decimal is kept, so 18.26
                    // shows as 18.3 before the Daily label.
                    SecondBoxMainInfo = info.Yield == null || info == null || info.Yield == 0
                        ? $"-- {AppResources.Daily}"
                        : string.Format("{0:0.0} {1}", info.Yield.Value, AppResources.Daily);
                    SecondBoxLowerInfo =
                        ((info.AverageYield == null || info == null || info.AverageYield == 0) ? "--" : info.AverageYield.Value.ToString("0.0")) + " " + AppResources.Average;

                    CalcMilkTrend(info);

                    if (info.DaysInPregnant.HasValue)
                    {
                        ThirdBoxMainInfo = $"{info.DaysInPregnant.Value} {AppResources.Days}";
                        ThirdBoxLowerInfo = string.Empty;
                    }

                    // This block runs after the pregnancy block, so when both values exist the
                    // days since insemination win the third box; with neither value, the third box
                    // stays null.
                    if (info.DaysAfterInsemination.HasValue)
                    {
                        ThirdBoxMainInfo = $"{info.DaysAfterInsemination.Value} {AppResources.Days}";
                        ThirdBoxLowerInfo = AppResources.SinceInsemenation;
                    }

                    break;
                }

                case FenvelioAnimalStatus.Dry:
                {
                    if (info.DryDays.HasValue)
                    {
                        FirstBoxMainInfo = string.Format(" {0} {1}", info.DryDays, AppResources.DryDays);
                    }
                    else
                    {
                        FirstBoxMainInfo = $"-- {AppResources.DryDays}";
                    }
                    FirstBoxLowerInfo = ResourceManagerHelper.GetString($"Lactation{info.LactationNumber}");

                    SecondBoxMainInfo = info.DaysInPregnant.HasValue ? $"{info.DaysInPregnant} {AppResources.Days}" : $"-- {AppResources.Days}";
                    SecondBoxLowerInfo = AppResources.Pregnant;

                    if (info.ExcpectedCalvingDate.HasValue)
                    {
                        // The date uses the short date pattern of the resource culture, not of the
                        // current thread.
                        ThirdBoxMainInfo = info.ExcpectedCalvingDate.Value.ToString(AppResources.Culture.DateTimeFormat.ShortDatePattern) ?? "";
                        ThirdBoxLowerInfo = AppResources.DueCalving ?? "";
                    }

                    // As in the milking case, days since insemination replace the expected calving
                    // date when both exist.
                    if (info.DaysAfterInsemination.HasValue)
                    {
                        ThirdBoxMainInfo = $"{info.DaysAfterInsemination.Value} {AppResources.Days}";
                        ThirdBoxLowerInfo = AppResources.SinceInsemenation;
                    }

                    break;
                }

                case FenvelioAnimalStatus.Heifer:
                case FenvelioAnimalStatus.HeiferLessThan150Days:
                case FenvelioAnimalStatus.HeiferNotInsemination:
                    // Heifers show age and insemination count in place of lactation data.
                    FirstBoxMainInfo = !info.AgeInMonths.HasValue ? "--" : $"{info.AgeInMonths.Value} {AppResources.Months}";
                    // The insemination count is itself used as a resource key, so a count of 3
                    // looks up the key "3".
                    FirstBoxLowerInfo = !info.NumberOfInseminations.HasValue ? "--" : $"{ResourceManagerHelper.GetString(info.NumberOfInseminations.Value.ToString())} {AppResources.Insemenation}";
                    SecondBoxMainInfo = info.DaysInPregnant.HasValue ? $"{info.DaysInPregnant} {AppResources.Days}" : $"-- {AppResources.Days}";
                    SecondBoxLowerInfo = AppResources.Pregnant;
                    if (info.DaysInPregnant.HasValue)
                    {
                        ThirdBoxMainInfo = $"{info.DaysInPregnant.Value} {AppResources.Days}";
                        ThirdBoxLowerInfo = string.Empty;
                    }

                    if (info.DaysAfterInsemination.HasValue)
                    {
                        ThirdBoxMainInfo = $"{info.DaysAfterInsemination.Value} {AppResources.Days}";
                        ThirdBoxLowerInfo = AppResources.SinceInsemenation ?? "";
                    }

                    break;
            }
        }

        public string CodesString { get; set; }
        public string CodesLabel { get; set; }
        public bool HasCodes { get; set; }
        public CalvingModel Calving { get; set; }
        public FertilityModel Fertility { get; set; }
        public SuspectedIllnessModel SuspectedIllness { get; set; }

        /// <summary>
        /// Flags a yield more than 15% away from the average. With an average of 20, a yield below
        /// 17 is Down and one above 23 is Up. A yield from 17 to 23, or a missing value, leaves
        /// MilkTrend unchanged.
        /// </summary>
        private void CalcMilkTrend(AnimalInfo info)
        {
            if (info.Yield != null && info.AverageYield != null)
            {
                var yield = info.Yield.Value;
                var averageYield = info.AverageYield.Value;

                if (yield < averageYield * 0.85)
                {
                    MilkTrend = MilkTrendStatus.Down;
                }
                else if (yield > averageYield * 1.15)
                {
                    MilkTrend = MilkTrendStatus.Up;
                }
            }
        }

        /// <summary>
        /// Sets the three code properties together so HasCodes, the label and the joined text
        /// always agree; a null or empty code list counts as no codes.
        /// </summary>
        private void SetCodes(AnimalInfo info)
        {
            if (info.Codes != null && info.Codes.Count > 0)
            {
                HasCodes = true;
                CodesLabel = AppResources.Codes;
                // Codes are joined with a bare comma, so A and B give "A,B".
                CodesString = string.Join(",",info.Codes);
            }
            else
            {
                HasCodes = false;
                CodesLabel = AppResources.NoCodes;
                CodesString = string.Empty;
            }
        }

        public string FirstBoxMainInfo { get; set; }

        public string FirstBoxLowerInfo { get; set; }

        public string SecondBoxMainInfo { get; set; }

        public string SecondBoxLowerInfo { get; set; }

        public MilkTrendStatus MilkTrend { get; set; }

        public string ThirdBoxMainInfo { get; set; }

        public string ThirdBoxLowerInfo { get; set; }
    }
}
