namespace Evnotor.Mobile.CoreStandard.Consts
{
    /// <summary>
    /// Application ids the servers know; the phone app signs in and reads its storage as MyPhone.
    /// </summary>
    public enum DeviceType
    {
        MyPhone = 6
    }
}
