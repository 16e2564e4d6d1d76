// Stand-in for App Center (analytics and crash reporting): sends nothing; once started and while enabled it writes each tracked event or error as one line to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        internal static bool Started { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            // The app secret is ignored here, while App Center needs it to identify the app.
            Started = true;
            Console.WriteLine($"[analytics] started: {string.Join(", ", services.Select(s => s.Name))}");
        }

        internal static string Format(IDictionary<string, string> properties)
        {
            return properties == null ? "" : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        private static bool _enabled = true;

        public static Task SetEnabledAsync(bool enabled)
        {
            // This is kept only in memory for this run; App Center stores the enabled state so
            // that it lasts across launches.
            _enabled = enabled;
            return Task.CompletedTask;
        }

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (AppCenter.Started && _enabled)
            {
                Console.WriteLine($"[analytics] event {name}: {AppCenter.Format(properties)}");
            }
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorAttachmentLog
    {
    }

    public class Crashes
    {
        private static bool _enabled = true;

        public static Task SetEnabledAsync(bool enabled)
        {
            _enabled = enabled;
            return Task.CompletedTask;
        }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            if (AppCenter.Started && _enabled)
            {
                Console.WriteLine($"[analytics] error {exception?.GetType().Name}: {exception?.Message} {AppCenter.Format(properties)}");
            }
        }
    }
}
