/*
 * Makes every page derived from this class opt into the iOS safe area as soon as it is
 * constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Evnotor.Mobile.CoreStandard.Controls
{
    public class SafeAreaContentPage : ContentPage
    {
        public SafeAreaContentPage()
        {
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }
    }
}
