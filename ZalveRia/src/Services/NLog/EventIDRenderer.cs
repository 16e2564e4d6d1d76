/*
 * NLog renderer ${eventid} that writes the second parameter of the log event, pairing with
 * ${category}, which reads the first.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;

namespace ZalveRia.Services.NLog
{
    [LayoutRenderer("eventid")]
    public class EventIDRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(logEvent?.Parameters?[1]);
        }
    }
}
