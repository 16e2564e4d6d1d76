/*
 * Animal list kinds and input methods, numbered explicitly, with None and Keyboard as the zero
 * defaults.
 */
namespace ZalveRia.Enums
{
    public enum ListType
    {
        None = 0,
        SortedAnimalsList = 1,
        VetVisitList = 2,
        InseminationList = 3,
        SuspectedSickList = 4,
        MyList = 5
    }

    public enum InputMethod
    {
        Keyboard = 0,
        Wand = 1,
        NfcReader = 2
    }
}
