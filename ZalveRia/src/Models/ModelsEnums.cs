/*
 * Animal type, insemination choice and user type enums, each numbered explicitly from zero;
 * AnimalType is the type Settings holds.
 */
namespace ZalveRia.Models
{
    public enum AnimalType
    {
        Cow = 0,
        Goat = 1,
        Sheep = 2
    }

    public enum InseminationType
    {
        Breed = 0,
        Reject = 1,
        Postpone = 2,
        NotForInsemination = 3
    }

    public enum UserType
    {
        Veterinarian = 0,
        Breeder = 1
    }
}
