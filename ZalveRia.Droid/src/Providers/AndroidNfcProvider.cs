/*
 * Reports on-demand NFC scanning as unsupported on Android, and starting a scan does nothing.
 */
using ZalveRia.Providers;

namespace ZalveRia.Droid.Providers
{
    public class AndroidNfcProvider : INfcProvider
    {
        /// <inheritdoc />
        public bool IsNfcOnDemandSupported()
        {
            return false;
        }

        public void StartOnDemandScanning()
        {
        }
    }
}
