/*
 * Backs a popup that asks for an account name and requests a password reset for it. The send
 * command checks the input first, then connectivity, then calls the login network service. Every
 * outcome becomes an HTTP status code that one method turns into an alert and an analytics event.
 * An empty name is passed as HttpStatusCode.Unused, which shares the "user not found" message.
 * Only a successful request closes the popup. IsBusy is set at the start and cleared on each exit
 * path.
 */
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Extensions;
using Evnotor.Mobile.CoreStandard.Services;
using Prism.Navigation;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    public class PasswordForgotPopupViewModel : PopupBaseViewModel
    {
        #region Fields

        private readonly DialogService _dialogService;
        private readonly LoginNetworkService _loginNetworkService;
        private string _accountName;

        #endregion

        #region Ctor

        /// <summary>
        /// The command wraps the async handler so that the awaited handler runs each time the view
        /// triggers it.
        /// </summary>
        public PasswordForgotPopupViewModel(INavigationService navigationService,
                                            LoggingService loggerProvider,
                                            LoginNetworkService loginNetworkService,
                                            AppAnalyticsService analyticsService,
                                            DialogService dialogService,
                                            ConnectivityService connectivityService) : base(
            navigationService, loggerProvider, analyticsService, connectivityService)
        {
            _loginNetworkService = loginNetworkService;
            _dialogService = dialogService;
            SendPasswordCommand = new Command(async () => await OnSendPasswordCommand());
        }

        #endregion

        #region Propreties

        public string AccountName
        {
            get { return _accountName; }
            set { SetProperty(ref _accountName, value); }
        }

        #endregion

        #region Commands

        public ICommand SendPasswordCommand { get; set; }

        /// <summary>
        /// The order of the steps matters. Validation comes before the connectivity check, so an
        /// empty name is reported even when the device is offline. Trimming and DeployParameters
        /// processing happen only after both checks pass.
        /// </summary>
        private async Task OnSendPasswordCommand()
        {
            Logger?.ReportVerbose(LogCategory, "Command OnSendPasswordCommand was activated");

            IsBusy = true;
            if (string.IsNullOrWhiteSpace(AccountName))
            {
                Logger?.ReportVerbose(LogCategory, $"Account Name is empty. showing relevant message");
                // Unused is chosen as a marker status so that empty input reuses the NotFound
                // alert path.
                await DisplayForgotPasswordAlert(HttpStatusCode.Unused);
                IsBusy = false;
                return;
            }

            if (IsNotConnected)
            {
                Logger?.ReportVerbose(LogCategory, $"No internet connection. showing relevant message");
                await _dialogService.DisplayConnectionErrorMsgAsync(IsNotConnected);
                IsBusy = false;
                return;
            }

            // The status starts as OK, so reaching the alert without an exception means success.
            // When an exception occurs, the code is taken from it by GetHttpStatusCode.
            var httpStatus = HttpStatusCode.OK;
            AccountName = AccountName?.Trim();
            // The trimmed name is passed through DeployParameters.Instance.Init, and the result
            // replaces AccountName. The bound text field therefore shows the processed value.
            AccountName = DeployParameters.Instance.Init(AccountName);
            Logger?.ReportVerbose(LogCategory, $"About to call service for forgot password");
            try
            {
                if (_loginNetworkService is null) throw new System.Exception("Login Network Service is null");
                await _loginNetworkService?.ForgotPassword(AccountName);
            }
            catch (System.Exception e)
            {
                Logger?.ReportError(LogCategory, e);
                httpStatus = e.GetHttpStatusCode();
                var appAnalyticsError = new AppAnalyticsError(e);
                AnalyticsService?.TrackError(appAnalyticsError);
            }
            Logger?.ReportVerbose(LogCategory, $"Forgot password returned with code: {httpStatus}");
            await DisplayForgotPasswordAlert(httpStatus);
            IsBusy = false;
        }

        /// <summary>
        /// If the dialog or analytics service is missing, no alert is shown and no event is
        /// tracked. The popup then stays open.
        /// </summary>
        private async Task DisplayForgotPasswordAlert(HttpStatusCode code)
        {
            Logger?.ReportVerbose(LogCategory, $"Displaying forgot password message for code: {code}");

            if (_dialogService is null || AnalyticsService is null) return;
            var forgotPasswordAnalyticsEvent = new AppAnalyticsEvent("ForgotPassword", null);
            switch (code)
            {
                case HttpStatusCode.OK:
                    await AlertAsync(AppResources.ForgotPasswordSuccessMessage);
                    forgotPasswordAnalyticsEvent.ActionStatus = "Success";
                    // Closing the popup happens only after the success alert has been awaited,
                    // that is, once the user has dismissed it.
                    ExitPopupCommand.Execute(null);
                    break;
                case HttpStatusCode.NotFound:
                case HttpStatusCode.Unused:
                    await AlertAsync(AppResources.ForgotPasswordUserNameNotFoundMessage);
                    forgotPasswordAnalyticsEvent.ActionStatus = "Failure-UserNameNotFound";
                    break;
                default:
                    // Puts a line break and the numeric status into the general error text. For
                    // example, a 500 response shows the message, a new line, and 500.
                    await AlertAsync(string.Format(AppResources.ForgotPasswordGeneralErrorMessage,
                                                   System.Environment.NewLine,
                                                   (int) code));
                    forgotPasswordAnalyticsEvent.ActionStatus = "Failure-GeneralError";
                    break;
            }

            // One ForgotPassword event is tracked per alert, and its ActionStatus comes from the
            // branch taken above.
            AnalyticsService.TrackEvent(forgotPasswordAnalyticsEvent);
        }

        private async Task AlertAsync(string msg)
        {
            await _dialogService.DisplayAlertAsync(AppResources.ForgotPassword,
                                                   msg,
                                                   AppResources.Ok);
        }

        #endregion
    }
}
