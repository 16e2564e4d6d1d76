/*
 * Backs the login screen. Account name and password come from bindings, and LoginCommand passes
 * them to LoginService.TryLogin. The result, or the status code taken from a thrown exception, is
 * turned into an HttpStatusCode. DisplayErrorMessage maps that code to an analytics event and, on
 * failure, an error dialog. A successful login navigates to the main page and then initializes
 * AnimalService. The constructor calls Init, which creates both commands, so they exist before any
 * binding reads them.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Enums;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Views.Popups;
using Evnotor.Mobile.CoreStandard.Extensions;
using Prism.Navigation;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using ZalveRia.Services.Analytics;

namespace ZalveRia.ViewModels
{
    public class LoginPageViewModel : ViewModelBase
    {
        #region Fields

        private readonly AnimalService _animalService;
        private readonly LoginService _loginService;
        private readonly DialogService _dialogService;

        private bool _showPassword;
        private bool _isUiEnabled;
        private bool _isForgotPasswordInProgress;

        private string _accountName;
        private string _password;

        /// <summary>
        /// This is set while the forgot-password popup is being pushed, so repeated taps are
        /// ignored. It is cleared once PushAsync completes.
        /// </summary>
        private bool _popupDisable;

        #endregion

        #region Ctor

        public LoginPageViewModel(INavigationService navigationService,
            AnimalService animalService,
            LoggingService loggerProvider,
            AppAnalyticsService analyticsService,
            LoginService loginService,
            DialogService dialogService,
            ConnectivityService connectivityService) : 
            base(navigationService, loggerProvider, analyticsService, connectivityService)
        {
            _animalService = animalService;
            _loginService = loginService;
            _dialogService = dialogService;

            Init();
        }

        #endregion

        #region Public Methods

        public void Init()
        {
            Logger?.ReportVerbose(LogCategory, "Init for LoginViewModel");

            IsUIEnabled = true;
            ShowPassword = false;
            IsForgotPasswordInProgress = false;
            InitCommands();

            // The true flag makes DisplayErrorMessage return before any analytics event is
            // tracked, so startup logs only a verbose line.
            DisplayErrorMessage(HttpStatusCode.OK, true);
        }

        private void InitCommands()
        {
            Logger?.ReportVerbose(LogCategory, $"{nameof(InitCommands)} in LoginViewModel");

            LoginCommand = new Command(async () => await OnLoginCommand());
            ForgotPasswordCommand = new Command(async () => await OnForgotPasswordCommand());
        }

        private async Task OnForgotPasswordCommand()
        {
            if (_popupDisable)
            {
                return;
            }

            _popupDisable = true;

            await PopupNavigation.Instance.PushAsync(new PasswordForgotPopup());

            _popupDisable = false;
        }

        private async Task OnLoginCommand()
        {
            Logger?.ReportVerbose(LogCategory,
                $"{nameof(OnLoginCommand)} was executed " +
                $"about to try login with account name: {AccountName}");

            // Only null is rejected here; an empty string still goes to TryLogin. A null name is
            // reported as BadRequest, which shows the wrong-username-or-password message.
            if (AccountName == null)
            {
                DisplayErrorMessage(HttpStatusCode.BadRequest);
                return;
            }

            // Input is blocked during the call. Both the failure return and the end of the method
            // restore these two flags.
            IsBusy = true;
            IsUIEnabled = false;

            var isSuccess = false;
            var httpStatusCode = HttpStatusCode.OK;

            try
            {
                isSuccess = await _loginService.TryLogin(AccountName, Password);
                // A sign-in that ends without an identity and without an error was refused.
                httpStatusCode = isSuccess ? HttpStatusCode.OK : HttpStatusCode.Unauthorized;
            }
            catch (Exception e)
            {
                // The status code comes from the exception. If that still yields OK, the log says
                // no code could be retrieved, and isSuccess stays false.
                httpStatusCode = e.GetHttpStatusCode();
                var errorDescription = httpStatusCode == HttpStatusCode.OK
                    ? "Unable to retrieve error code"
                    : $"error code: {httpStatusCode}";

                Logger?.ReportError(LogCategory, $"Failed to login. {errorDescription}");
            }

            if (isSuccess)
            {
                Logger?.ReportVerbose(LogCategory, $"Login was successful.");
            }

            // On success the code is OK and isClear is false, so a "Success" analytics event is
            // tracked and no dialog is shown.
            DisplayErrorMessage(httpStatusCode);

            if (!isSuccess)
            {
                IsUIEnabled = true;
                IsBusy = false;

                return;
            }

            Logger?.ReportVerbose(LogCategory, $"About to change to {nameof(MainSearchPageViewModel)}");
            ShowPassword = false;

            if (httpStatusCode == HttpStatusCode.OK)
            {
                try
                {
                    // The relative "../" path is Prism's form for leaving the current page.
                    // AnimalService is initialized only after navigation returns. A failure in
                    // either step is logged, not shown to the user.
                    await NavigationService.NavigateAsync($"../{AppPages.MainPage}");
                    await _animalService.Init();
                }
                catch (Exception ex)
                {
                    Logger?.ReportError(LogCategory, ex);
                }
            }

            IsUIEnabled = true;
            IsBusy = false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The status code selects the message and the analytics status. For example, 401 formats
        /// WrongUserNameOrPasswordMessage with a newline and 401. Any code other than OK, 400 or
        /// 401 uses one of two general resources, picked by IsNotConnected.
        /// </summary>
        private void DisplayErrorMessage(HttpStatusCode statusCode, bool isClear = false)
        {
            var messageText = statusCode == HttpStatusCode.OK
                ? "Clearing error message"
                : $"Showing error message with code {statusCode}";

            var loginMessage = string.Empty;

            Logger?.ReportVerbose(LogCategory, $"{messageText}");

            var appAnalyticsEvent = new AppAnalyticsEvent("Login", null);

            switch (statusCode)
            {
                case HttpStatusCode.OK:
                    if (isClear)
                    {
                        return;
                    }

                    appAnalyticsEvent.ActionStatus = "Success";
                    break;

                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                    loginMessage = string.Format(AppResources.WrongUserNameOrPasswordMessage, Environment.NewLine,
                        (int) statusCode);

                    appAnalyticsEvent.ActionStatus = "Failure-WrongUserNameOrPassword";
                    break;

                default:
                    loginMessage = string.Format(IsNotConnected
                            ? AppResources.LoginGeneralErrorMessage
                            : AppResources.FarmInternetConnectionErrorMessage,
                        Environment.NewLine, (int) statusCode);

                    appAnalyticsEvent.ActionStatus = "Failure-GeneralError";
                    break;
            }

            AnalyticsService?.TrackEvent(appAnalyticsEvent);

            if (!string.IsNullOrEmpty(loginMessage))
            {
                // The dialog call is not awaited, so this method returns while the dialog may
                // still be open.
                _dialogService.DisplayErrorMsgAsync(loginMessage);
            }
        }

        #endregion

        #region Public Properties

        public string AccountName
        {
            get => _accountName;
            set => SetProperty(ref _accountName, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public bool IsUIEnabled
        {
            get => _isUiEnabled;
            set => SetProperty(ref _isUiEnabled, value);
        }

        public bool ShowPassword
        {
            get => _showPassword;
            set => SetProperty(ref _showPassword, value);
        }

        public bool IsForgotPasswordInProgress
        {
            get => _isForgotPasswordInProgress;
            set => SetProperty(ref _isForgotPasswordInProgress, value);
        }

        /// <summary>
        /// Both commands are assigned in InitCommands, and the constructor calls it.
        /// </summary>
        public ICommand LoginCommand { get; set; }

        public ICommand ForgotPasswordCommand { get; set; }

        #endregion
    }
}
