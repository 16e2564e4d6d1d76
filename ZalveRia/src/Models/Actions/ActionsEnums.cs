/*
 * Action types recorded on an animal and the choices within them: PD status, tag type, gender,
 * manner of calving, calving destiny and offspring state. Each value is numbered explicitly;
 * TagType and Gender use None = 0, so an unset field reads as None.
 */
namespace ZalveRia.Models.Actions
{
    public enum ActionType
    {
        Sort = 0,
        Insemination = 1,
        VetEvent = 2,
        PdCheck = 3,
        Calving = 4,
        GroupChange = 5,
        TagAssign = 6,
        CodeAssign = 7,
        Dry = 8,
        BCS = 9
    }

    public enum PDStatus
    {
        PDPlus = 0,
        PDMinus = 1,
        UnclearPD = 2
    }

    public enum TagType
    {
        None = 0,
        Active = 1,
        Passive = 2
    }

    public enum Gender
    {
        None = 0,
        Male = 1,
        Female = 2
    }

    public enum MannerOfCalving
    {
        PrematureCalving = 0,
        Abortion = 1,
        Cesarian = 2,
        Difficult = 3,
        HindPosition = 4,
        Irregular = 5,
        Normal = 6
    }

    public enum CalvingDestinies
    {
        Sold = 0,
        Stillborn = 1,
        DeadAfterCalving = 2,
        Normal = 3
    }

    public enum OffspringState
    {
        Abnormal = 0,
        Premature = 1,
        Normal = 2
    }
}
