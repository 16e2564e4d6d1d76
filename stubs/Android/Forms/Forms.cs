// Stand-in for Xamarin.Forms.Platform.Android (Forms.Init): installs the headless Android platform under Xamarin.Forms on the device's main thread.
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            if (IsInitialized)
            {
                return;
            }

            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            // Always Phone, whereas Android's Forms.Init picks Tablet for wide screens.
            Device.SetIdiom(TargetIdiom.Phone);
            var language = Java.Util.Locale.Default.Language;
            // Taken from four language codes, not from the layout direction.
            Device.SetFlowDirection(language == "iw" || language == "ar" || language == "fa" || language == "ur" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, AndroidSystemResourcesProvider>();
            DependencyService.Register<IDeserializer, AndroidDeserializer>();
            Log.Listeners.Add(new DelegateLogListener((category, message) => global::Android.Util.Log.Warn(category, message)));
            HeadlessPlatform.Start();
            IsInitialized = true;
        }
    }
}
