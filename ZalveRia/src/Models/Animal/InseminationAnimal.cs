/*
 * Extends Animal with nullable counters for days after heat and for inseminations.
 */
namespace ZalveRia.Models.Animal
{
    public class InseminationAnimal : Animal
    {
        public int? DaysAfterHeat { get; set; }

        public int? InseminationNumber { get; set; }

        public int? DaysSinceLastInsemination { get; set; }
    }
}
