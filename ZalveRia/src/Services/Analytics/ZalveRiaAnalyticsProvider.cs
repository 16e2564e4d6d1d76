using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Providers;

namespace ZalveRia.Services.Analytics
{
    public class ZalveRiaAnalyticsProvider : AppCenterAnalyticsProvider, IAnalyticsProvider
    {
        public ZalveRiaAnalyticsProvider(ILoggerProvider loggerProvider) : base(loggerProvider)
        {
            ApplicationName = "ZalveRia";
        }

        // The environment is known only once a user name has been read (sign-in or forgot password),
        // so the start waits for the first event or error; the start at app launch finds no
        // environment and does nothing.
        public new void TrackEvent(BaseAnalyticsEvent baseAnalyticsEvent)
        {
            StartInEnvironment();
            base.TrackEvent(baseAnalyticsEvent);
        }

        public new void TrackError(BaseAnalyticsError baseAnalyticsError)
        {
            StartInEnvironment();
            base.TrackError(baseAnalyticsError);
        }

        private void StartInEnvironment()
        {
            if (Environment != null)
            {
                return;
            }

            Environment = DeployParameters.Instance.Environment.ToString();
            Start();
        }
    }
}
