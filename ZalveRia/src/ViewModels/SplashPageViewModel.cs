/*
 * Drives the splash screen. On arrival it tries an automatic login and keeps the splash visible
 * for at least three seconds. It then replaces itself with the main page when login succeeds, or
 * with the login page otherwise. After the main page is shown, the animal service is initialized.
 * Any exception during this sequence sends the user to the login page.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ZalveRia.Enums;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Evnotor.Mobile.CoreStandard.Extensions;
using Prism.Navigation;
using Xamarin.Essentials;

namespace ZalveRia.ViewModels
{
    public class SplashPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Minimum time the splash stays on screen, in milliseconds, counted from the start of
        /// Init.
        /// </summary>
        private const int SplashPageMinTimeInMilli = 3000;
        private readonly AnimalService _animalService;
        private readonly LoginService _loginService;
        private string _appVersion;

        public SplashPageViewModel(
            INavigationService navigationService
            , LoggingService loggerProvider
            , AnimalService animalService
            , LoginService loginService
            , AppAnalyticsService analyticsService
            , ConnectivityService connectivityService)
            : base(navigationService
                 , loggerProvider
                 , analyticsService
                 , connectivityService)
        {
            _animalService = animalService;
            _loginService = loginService;
            AppVersion = AppInfo.VersionString;
        }

        public string AppVersion
        {
            get { return _appVersion; }
            set { SetProperty(ref _appVersion, value); }
        }

        /// <summary>
        /// Because this is async void, exceptions cannot reach the caller, so they are caught and
        /// logged here.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                base.OnNavigatedTo(parameters);

                IsBusy = true;

                await Init();
            }
            catch (Exception e)
            {
                Logger.ReportError(LogCategory, e);
            }
        }

        public async Task Init()
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                Logger?.ReportVerbose(LogCategory, "Init for SplashViewModel");
                // The stopwatch was started before this call, so the time taken by auto-login
                // counts toward the minimum splash time.
                var isLoggedIn = await _loginService.TryAutoLogin();

                await CheckMinTime(stopwatch.ElapsedMilliseconds);

                if (!isLoggedIn)
                {
                    Logger?.ReportVerbose(LogCategory, "Didn't login. moving to LoginViewModel");
                    // The "../" prefix makes Prism remove the splash page while navigating, so the
                    // user cannot go back to it.
                    await NavigationService.NavigateAsync($"../{AppPages.LoginPage}");
                    return;
                }

                await NavigationService.NavigateAsync($"../{AppPages.MainPage}");
                // Animal data is initialized only after the main page navigation has been awaited,
                // and only on the logged-in path.
                await _animalService.Init();
            }
            catch (Exception e)
            {
                Logger?.ReportError(LogCategory, e);
                // Any failure, including one from the animal service after the main page is shown,
                // falls back to the login page.
                await NavigationService.NavigateAsync($"../{AppPages.LoginPage}");
            }
        }

        /// <summary>
        /// Waits out the rest of the minimum time. For example, if login took 1200 ms, the wait is
        /// 3000 − 1200 = 1800 ms; if it took 4000 ms, the value is negative and no delay happens.
        /// IsBusy is cleared in either case.
        /// </summary>
        private async Task CheckMinTime(long stopwatchElapsedMilliseconds)
        {
            var timeToWait = SplashPageMinTimeInMilli - stopwatchElapsedMilliseconds;
            if (timeToWait > 0)
            {
                await Task.Delay((int) timeToWait);
            }

            IsBusy = false;
        }
    }
}
