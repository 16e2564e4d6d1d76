/*
 * Builds a display model from a list of illness records. Days takes the largest TotalDays, and
 * each record maps to a UI illness type, with unrecognized types turned into one generic
 * suspected-sick entry. Only the first entry of each UI type is kept.
 */
using System.Collections.Generic;
using System.Linq;
using AnimalInfo.Core.Entities;
using ZalveRia.Resources.Translations;

namespace ZalveRia.Models.Animal
{
    public class SuspectedIllnessModel
    {
        public int Days { get; set; }
        public List<AnimalIllnessModel> Illnesses { get; set; }

        public SuspectedIllnessModel(List<AnimalIllness> illnessesList)
        {
            Illnesses = new List<AnimalIllnessModel>();
            // On null or empty input, Days stays 0 and Illnesses stays an empty list.
            if (illnessesList != null && illnessesList.Count > 0)
            {
                Days = illnessesList.Max(i => i.TotalDays);
                foreach (var illness in illnessesList)
                {
                    Illnesses.Add(ConvertToAnimalIllnessModel(illness));
                }

                // Keeps the first model of each UI type in input order; for example, records typed
                // Mastitis, Ketosis, Mastitis give Mastitis then Ketosis, and any number of other
                // types collapse to a single Other entry.
                Illnesses = Illnesses.GroupBy(i => i.IllnessType).Select(g => g.First()).ToList();
            }
        }

        private AnimalIllnessModel ConvertToAnimalIllnessModel(AnimalIllness animalIllness)
        {
            // Name starts as the record's own name, but the default branch replaces it with the
            // generic text, so only Mastitis, Digestion and Ketosis keep their source names.
            var model = new AnimalIllnessModel { IllnessType = UiIllnessType.Other, Name = animalIllness.Name };
            switch (animalIllness.Type)
            {
                case IllnessType.Mastitis:
                    model.IllnessType = UiIllnessType.Mastitis;
                    break;
                case IllnessType.Digestion:
                    model.IllnessType = UiIllnessType.Digestion;
                    break;
                case IllnessType.Ketosis:
                    model.IllnessType = UiIllnessType.Ketosis;
                    break;
                default:
                    model.Name = AppResources.SuspectedSick;
                    model.IllnessType = UiIllnessType.Other;
                    break;
            }
            return model;
        }

        /// <summary>
        /// ImageName is not filled in by the conversion above and stays null.
        /// </summary>
        public class AnimalIllnessModel
        {
            public string Name { get; set; }
            public string ImageName { get; set; }
            public UiIllnessType IllnessType { get; set; }
        }
    }

    /// <summary>
    /// Keeps the raw illness types rather than the UI types.
    /// </summary>
    public class SuspectedSickAnimal : Animal
    {
        public List<IllnessType> SuspectedIllnesses { get; set; }
    }

    public class SickAnimalModel : Animal
    {
        public UiIllnessType Illness { get; set; }

        #region Overrides

        /// <summary>
        /// Only the same instance is equal, so two rows for one animal stay apart.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        #endregion

    }
}
