/*
 * Lets the user open one of several animal lists, each shown on a list page with the chosen list
 * type and a load-data flag. A selection guard stops the same list from being opened twice in a
 * row until the page appears again. The system animal type is read from the animal service's
 * settings when they are already loaded. It is also updated whenever a settings-loaded event is
 * published.
 */
using System;
using System.Windows.Input;
using ZalveRia.Enums;
using ZalveRia.Events;
using ZalveRia.Models;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Evnotor.Mobile.CoreStandard.Providers;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    public class ListsPageViewModel : HomeViewModel
    {

        private readonly AnimalService _animalService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Guards the read-and-update of _currentSelection so two quick taps cannot both pass the
        /// check in CanNavigate.
        /// </summary>
        private readonly object _itemSelectedLock = new object();
        private ListType _currentSelection;
        private AnimalType _systemAnimalType;
        public ListsPageViewModel(LoginService loginService, INavigationService navigationService,
            IEventAggregator eventAggregator,
            AnimalService animalService,
            LoggingService loggerProvider, AppAnalyticsService analyticsService, LocalService localService, DialogService dialogService, CloudService cloudService, IDeviceIDProvider deviceIdProvider, ConnectivityService connectivityService) : base(navigationService, loggerProvider, analyticsService,
            localService, dialogService, loginService, deviceIdProvider, cloudService, connectivityService)
        {
            _eventAggregator = eventAggregator;
            _animalService = animalService;
            // Subscribing covers settings that finish loading after construction, and the check
            // below covers settings that were already loaded.
            _eventAggregator.GetEvent<SettingsLoadingCompletedEvent>().Subscribe(OnSettingsLoadingCompleted);
            
            if (_animalService.Settings != null)
            {
                SystemAnimalType = animalService.Settings.SystemAnimalType;
            }
        }
        

        private void OnSettingsLoadingCompleted(SettingsEventArgs settingsEventArgs)
        {
            // The null-conditional chain yields null when the args or their settings are missing,
            // so the property changes only when settings arrived.
            if (settingsEventArgs?.Settings?.SystemAnimalType != null)
            {
                SystemAnimalType = settingsEventArgs.Settings.SystemAnimalType;
            }
        }
        
        /// <summary>
        /// Returns true and records the list when it differs from the last one. For example,
        /// tapping the insemination list twice gives true and then false, until the page appears
        /// again.
        /// </summary>
        private bool CanNavigate(ListType selectedList)
        {
            lock (_itemSelectedLock)
            {
                if (selectedList == _currentSelection)
                    return false;

                _currentSelection = selectedList;
                return true;
            }
        }
        
        #region Command
        
        /// <summary>
        /// Each read of an expression-bodied command property builds a new Command, but all of them
        /// share one _currentSelection.
        /// </summary>
        public ICommand ShowInseminationCommand => new Command(() =>
        {
            if (!CanNavigate(ListType.InseminationList)) return;
            NavigationService.NavigateAsync(AppPages.AnimalListPage.ToString(),
                ( "ListType", ListType.InseminationList),
                ( "LoadData", true));
        });

        public ICommand ShowSuspectedSickCommand => new Command(() =>
        {
            if (!CanNavigate(ListType.SuspectedSickList)) return;
            NavigationService.NavigateAsync(AppPages.AnimalListPage.ToString(),
                ( "ListType", ListType.SuspectedSickList),
                ( "LoadData", true));
        });

        public ICommand ShowSortedAnimalsCommand => new Command(() =>
            {
                if (!CanNavigate(ListType.SortedAnimalsList)) return;
                NavigationService.NavigateAsync(AppPages.AnimalListPage.ToString(),
                    ( "ListType", ListType.SortedAnimalsList),
                    ( "LoadData", true));
            }
        );

        public ICommand ShowVetVisitCommand => new Command(() =>
        {
            if (!CanNavigate(ListType.VetVisitList)) return;
            NavigationService.NavigateAsync(AppPages.AnimalListPage.ToString(),
                ( "ListType", ListType.VetVisitList),
                ( "LoadData", true));
        });
        
        /// <summary>
        /// Opens its own page instead of the shared list page and passes only the load-data flag.
        /// </summary>
        public ICommand ShowMyListCommand => new Command(() =>
        {
            if (!CanNavigate(ListType.MyList)) return;
                NavigationService.NavigateAsync(AppPages.MyListPage.ToString(), ("LoadData", true));
            });
        
        /// <summary>
        /// Resetting to None when the page appears lets the previously opened list be chosen again
        /// after returning.
        /// </summary>
        public ICommand OnAppearingCommand => new Command(() => { _currentSelection = ListType.None; });
        
        public AnimalType SystemAnimalType
        {
            get => _systemAnimalType;
            set => SetProperty(ref _systemAnimalType, value);
        }

        #endregion
    }
}
