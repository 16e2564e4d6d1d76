/*
 * Status and illness enums for animal cards. IllnessType and UiIllnessType number the same
 * illnesses differently and only UiIllnessType has Other, so a cast changes the illness:
 * IllnessType.Mastitis (0) becomes UiIllnessType.Other, Anestrus (3) becomes Ketosis.
 */
namespace ZalveRia.Models.Animal
{
    public enum FenvelioAnimalStatus
    {
        Milk = 0,
        Dry = 1,
        Heifer = 2,
        HeiferLessThan150Days = 3,
        HeiferNotInsemination = 4
    }

    public enum IllnessType
    {
        Mastitis = 0,
        Digestion = 1,
        Ketosis = 2,
        Anestrus = 3
    }

    public enum UiIllnessType
    {
        Other = 0,
        Mastitis = 1,
        Digestion = 2,
        Ketosis = 3
    }

    public enum MilkTrendStatus
    {
        None = 0,
        Up = 1,
        Down = 2
    }

    public enum CalvingStatus
    {
        None = 0,
        Due = 1,
        Detected = 2,
        Prolong = 3
    }

    public enum GynecologicalStatus
    {
        None = 0,
        PositivePD = 1
    }
}
