/*
 * Holds a bull's identifier, in text and integer form, and its name.
 */
namespace ZalveRia.Models.Animal
{
    public class Bull
    {
        public string AnimalId { get; set; }

        public int AnimalIdAsInt { get; set; }

        public string Name { get; set; }
    }
}
