/*
 * Exposes a single read-only string property, LogDeviceID, for implementers to supply.
 */
namespace Evnotor.Mobile.CoreStandard.Providers
{
    public interface IDeviceIDProvider
    {
        string LogDeviceID
        {
            get;
        }
    }
}
