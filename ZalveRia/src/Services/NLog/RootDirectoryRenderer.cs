/*
 * NLog renderer ${rootDirectory} that writes the value of LogsConsts.LogFolderPath, read each time
 * an event is rendered.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using ZalveRia.Consts;

namespace ZalveRia.Services.NLog
{
    [LayoutRenderer("rootDirectory")]
    public class RootDirectoryRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(LogsConsts.LogFolderPath);
        }
    }
}
