/*
 * NLog renderer ${category} that writes the first parameter of the log event; a null event or
 * parameter array writes nothing.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;

namespace ZalveRia.Services.NLog
{
    [LayoutRenderer("category")]
    public class CategoryRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(logEvent?.Parameters?[0]);
        }
    }
}
