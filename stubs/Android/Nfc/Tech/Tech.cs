// Stand-in for Xamarin.Android (Android.Nfc.Tech.Ndef, MifareClassic): tag technologies named in foreground-dispatch tech lists.
namespace Android.Nfc.Tech
{
    public sealed class Ndef
    {
        private Ndef()
        {
        }
    }

    public sealed class MifareClassic
    {
        private MifareClassic()
        {
        }
    }
}
