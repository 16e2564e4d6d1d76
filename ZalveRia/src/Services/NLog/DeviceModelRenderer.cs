/*
 * NLog renderer ${DeviceModel} that writes the device model from Xamarin.Essentials DeviceInfo,
 * read again each time an event is rendered.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using Xamarin.Essentials;

namespace ZalveRia.Services.NLog
{
    [LayoutRenderer("DeviceModel")]
    public class DeviceModelRenderer: LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(DeviceInfo.Model);
        }
    }
}
