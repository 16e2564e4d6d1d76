/*
 * Enumerates message kinds with explicit values, zero for None and one for PasswordChanged.
 */
namespace Evnotor.Mobile.CoreStandard.Enums
{
    public enum MessageType
    {
        None = 0,
        PasswordChanged = 1
    }
}
