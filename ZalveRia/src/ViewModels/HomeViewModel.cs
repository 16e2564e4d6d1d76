/*
 * Shows the signed-in user's name on the home view and offers two commands, a device information
 * dialog and a logout. The constructor stores the injected services and then builds the display
 * name and commands from the stored credentials. Logout asks for confirmation, calls the login
 * service, records an analytics event and resets navigation to the login page.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Enums;
using ZalveRia.Models;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Evnotor.Mobile.CoreStandard.Providers;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        private readonly CloudService _cloudService;
        private readonly IDeviceIDProvider _deviceIdProvider;
        private string _displayName;
        protected readonly DialogService DialogService;
        protected readonly LocalService LocalService;
        protected readonly LoginService LoginService;
        
        public HomeViewModel(INavigationService navigationService, LoggingService loggerProvider,
            AppAnalyticsService analyticsService, LocalService localService, DialogService dialogService, LoginService loginService, IDeviceIDProvider deviceIdProvider, CloudService cloudService, ConnectivityService connectivityService) : base(
            navigationService, loggerProvider, analyticsService, connectivityService)
        {
            LocalService = localService;
            DialogService = dialogService;
            LoginService = loginService;
            _deviceIdProvider = deviceIdProvider;
            _cloudService = cloudService;
            // Runs last because it reads LocalService, which must already be assigned.
            InitHomeViewModel();
        }

        public string DisplayName
        {
            get => _displayName;

            set
            {
                _displayName = value;
                OnPropertyChanged();
            }
        }

        public ICommand DeviceIDCommand { get; set; }
        public ICommand LogoutCommand { get; set; }

        private void InitHomeViewModel()
        {
            var displayName = LocalService.UserCredentials?.DisplayName;
            // Falls back to the user name when the display name is null, empty or whitespace. If
            // no credentials are stored, both reads yield null and DisplayName stays null.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? LocalService.UserCredentials?.UserName : displayName;

            // The async lambdas make these async-void handlers, so exceptions from the awaited
            // methods are not returned to the Command.
            DeviceIDCommand = new Command(async () => await OnDeviceIdCommand());
            LogoutCommand = new Command(async () => await OnLogoutCommandAsync());
        }

        private async Task OnDeviceIdCommand()
        {
            string title = AppResources.DeviceID;
            var userCredentials = LocalService.UserCredentials;
            // With null credentials or a null provider, the interpolated parts print as empty text
            // instead of throwing.
            string message = $"Version: {AppInfo.VersionString}{Environment.NewLine}" +
                             $"Logged-in as: {userCredentials?.UserName}@{userCredentials?.Environment}{Environment.NewLine}" +
                             $"Device ID: {_deviceIdProvider?.LogDeviceID}";

            // The alert returns true only when the user picks the force-logs button. Log upload
            // then waits for that choice.
            if (DialogService != null && await DialogService?.DisplayAlertAsync(title,
                    message,
                    AppResources.ForceLogs, AppResources.Cancel))
            {
                await _cloudService.UploadLogsToCloud(true);
            }
        }

        private async Task OnLogoutCommandAsync()
        {
            Logger?.ReportVerbose(LogCategory, "Request to logout was called");

            // A cancelled dialog skips logout, analytics and navigation entirely.
            if (await DialogService.DisplayLogoutDialogAsync())
            {
                Logger?.ReportVerbose(LogCategory, "User confirmed to logout performing logout...");
                LoginService?.Logout();
                // The event name comes from nameof, so it is the literal text "Logout".
                var analyticsEvent = new AppAnalyticsEvent(nameof(LoginService.Logout), "Success");
                AnalyticsService?.TrackEvent(analyticsEvent);
                // The leading slash makes this an absolute Prism navigation, which replaces the
                // whole stack so the user cannot go back to this page.
                await NavigationService.NavigateAsync($"/NavigationPage/{AppPages.LoginPage}");
            }
            else
            {
                Logger?.ReportVerbose(LogCategory, "Request to logout was canceled by the user.");
            }
        }
    }
}
