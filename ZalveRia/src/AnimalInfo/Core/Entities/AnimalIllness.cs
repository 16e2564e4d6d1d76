/*
 * An illness entry, with its type, display name and total day count.
 */
using ZalveRia.Models.Animal;

namespace AnimalInfo.Core.Entities
{
    public class AnimalIllness
    {
        public IllnessType Type { get; set; }

        public string Name { get; set; }

        public int TotalDays { get; set; }
    }
}
