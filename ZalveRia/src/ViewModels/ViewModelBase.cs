/*
 * Common base for the app's page view models. It stores the navigation, logging, analytics and
 * connectivity services and names its log category after the runtime type. It also logs Prism
 * navigation events. Subclasses override OnNavigatedTo and OnNavigatedFrom and call the base
 * versions to keep that logging.
 */
using System.Windows.Input;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using MvvmHelpers;
using Prism.AppModel;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    public class ViewModelBase : BaseViewModel, INavigationAware, IDestructible, IAutoInitialize
    {
        private readonly ConnectivityService _connectivityService;
        protected readonly AppAnalyticsService AnalyticsService;
        protected string LogCategory;

        public ViewModelBase(
            INavigationService navigationService
          , LoggingService loggerProvider
          , AppAnalyticsService analyticsService
          , ConnectivityService connectivityService)
        {
            // Uses the runtime type, so each subclass logs under its own class name, such as
            // "SplashPageViewModel".
            LogCategory = GetType().Name ?? "";
            AnalyticsService = analyticsService;
            _connectivityService = connectivityService;
            NavigationService = navigationService;
            Logger = loggerProvider;
        }

        protected INavigationService NavigationService { get; }
        protected LoggingService Logger { get; }

        /// <summary>
        /// A new command is built on each read. The Prism back navigation is started without
        /// awaiting its result.
        /// </summary>
        public ICommand BackCommand =>
            new Command(() =>
            {
                NavigationService.GoBackAsync();
            });

        /// <summary>
        /// Reads the connectivity service at call time, so each check reflects the current state.
        /// </summary>
        protected bool IsNotConnected => _connectivityService.IsNotConnected;

        public virtual void Destroy()
        {
        }

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
            Logger.ReportDebug("Navigation", $"Navigated from ViewModel: {this}. parameters: {parameters}");
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
            Logger.ReportDebug("Navigation", $"Navigated to ViewModel: {this}. parameters: {parameters}");
        }
    }
}
