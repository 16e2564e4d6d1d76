/*
 * Base for popup view models: passes the shared services to ViewModelBase and adds a command that
 * closes the topmost popup.
 */
using System.Windows.Input;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Navigation;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    public class PopupBaseViewModel : ViewModelBase
    {
        public PopupBaseViewModel(INavigationService navigationService,
                                  LoggingService loggerProvider,
                                  AppAnalyticsService analyticsService,
                                  ConnectivityService connectivityService) : base(
            navigationService, loggerProvider, analyticsService, connectivityService)
        {
        }

        /// <summary>
        /// A new Command is built on each read. It pops the top page from the plugin's popup stack,
        /// not from Prism navigation.
        /// </summary>
        public ICommand ExitPopupCommand => new Command(async () =>
                                                        {
                                                            await PopupNavigation.Instance.PopAsync();
                                                        });
    }
}
