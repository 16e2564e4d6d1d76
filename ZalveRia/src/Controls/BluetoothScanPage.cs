/*
 * A subclass of the safe-area content page that adds no members.
 */
using Evnotor.Mobile.CoreStandard.Controls;

namespace ZalveRia.Controls
{
    public class BluetoothScanPage : SafeAreaContentPage
    {
    }
}
