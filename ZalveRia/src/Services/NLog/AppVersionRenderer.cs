/*
 * NLog layout renderer ${appVersion} that writes the app name and version string from
 * Xamarin.Essentials, separated by one space.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using Xamarin.Essentials;

namespace ZalveRia.Services.NLog
{
    [LayoutRenderer("appVersion")]
    internal class AppVersionRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append($"{AppInfo.Name} {AppInfo.VersionString}");
        }
    }
}
