/*
 * Exposes the device's culture as a CultureInfo.
 */
using System.Globalization;

namespace ZalveRia.Providers
{
    public interface ILocaleProvider
    {
        CultureInfo DeviceCultureInfo { get; }
    }
}
