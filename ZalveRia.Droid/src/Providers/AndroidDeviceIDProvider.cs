using Android.Provider;
using Evnotor.Mobile.CoreStandard.Providers;

namespace ZalveRia.Droid.Providers
{
    /// <summary>
    /// The device's Android ID, which stays the same for this app on this device.
    /// </summary>
    public class AndroidDeviceIDProvider : IDeviceIDProvider
    {
        public string LogDeviceID => Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
    }
}
