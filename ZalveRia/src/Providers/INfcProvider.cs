/*
 * Checks for on-demand NFC support and starts on-demand scanning.
 */
namespace ZalveRia.Providers
{
    public interface INfcProvider
    {
        bool IsNfcOnDemandSupported();

        void StartOnDemandScanning();
    }
}
