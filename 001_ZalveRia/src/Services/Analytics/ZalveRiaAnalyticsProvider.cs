using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Providers;

namespace ZalveRia.Services.Analytics
{
    public class ZalveRiaAnalyticsProvider : AppCenterAnalyticsProvider
    {
        public ZalveRiaAnalyticsProvider(ILoggerProvider loggerProvider) : base(loggerProvider)
        {
            ApplicationName = "ZalveRia";
            Environment = DeployParameters.Instance.Environment.ToString();
        }
    }
}
