/*
 * NLog renderer ${deviceid} that writes the log device ID taken from a provider passed in through
 * its constructor.
 */
using System.Text;
using Evnotor.Mobile.CoreStandard.Providers;
using NLog;
using NLog.LayoutRenderers;

namespace ZalveRia.Services.NLog
{
    [LayoutRenderer("deviceid")]
    public class DeviceIDRenderer: LayoutRenderer
    {
        private readonly IDeviceIDProvider _deviceIdProvider;
        
        public DeviceIDRenderer(IDeviceIDProvider deviceIdProvider)
        {
            _deviceIdProvider = deviceIdProvider;
        }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // With no provider, the null result appends nothing, so the field renders empty.
            builder.Append(_deviceIdProvider?.LogDeviceID);
        }
    }
}
