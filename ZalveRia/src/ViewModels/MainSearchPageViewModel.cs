/*
 * Looks up animals from typed text, wand keyboard input or NFC tags, and shows either the matches
 * or the recently searched animals. Reader input comes in through OnNewNfcTag and
 * OnKeyDownEventKeyboardProvider, which both call SearchByTag; that sets SearchText, runs
 * OnSearchTextChanged to fill SearchResults and auto-selects a single match, which navigates to
 * the animal page. _readerEventsSubscribed tracks the reader subscriptions, which are turned on
 * and off by navigation and tab changes. IsBusy is shared by loading events, searches and
 * selection, and gates both tag handling and item selection. _inputMethod is set for one search
 * and then reset to Keyboard, and GetAnimals uses it to pick the tag type for the lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Events;
using ZalveRia.Enums;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Providers;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Evnotor.Mobile.CoreStandard.Providers;
using Prism.Events;
using Prism.Navigation;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    public class MainSearchPageViewModel : HomeViewModel
    {

        #region Fields

        private string _searchText;
        private bool _showLatestAnimals;
        /// <summary>
        /// True only while SearchByTag assigns SearchText, so the setter's search leaves
        /// ShowLatestAnimals unchanged for reader input.
        /// </summary>
        private bool _innerSearch;
        /// <summary>
        /// Keyboard unless SearchByTag has set Wand or NfcReader for the current search; it is
        /// reset to Keyboard after a search and after a selection.
        /// </summary>
        private InputMethod _inputMethod;

        /// <summary>
        /// The animal OnItemSelected is currently handling, used to drop a second selection of the
        /// same animal; cleared after each selection and in Refresh.
        /// </summary>
        private Animal _currentSelection;

        private ObservableCollection<Animal> _searchResults;

        private readonly AnimalService _animalService;
        private readonly INfcProvider _nfcProvider;
        private readonly IEventAggregator _eventAggregator;
        private readonly IKeyboardProvider _keyboardProvider;

        private bool _nfcOnDemandSupported;
        
        /// <summary>
        /// Guards against adding the NFC and keyboard handlers twice, because both navigation and
        /// tab-change events call the subscribe and unsubscribe methods.
        /// </summary>
        private bool _readerEventsSubscribed;

        #endregion

        #region Properties

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // Spaces are removed before storing, so "12 34" is stored as "1234". The search
                // runs on every assignment, even when the value is unchanged.
                SetProperty(ref _searchText, value?.Replace(" ", string.Empty));
                OnSearchTextChanged();
            }
        }

        public ObservableCollection<Animal> SearchResults
        {
            get { return _searchResults; }
            set { SetProperty(ref _searchResults, value); }
        }

        public bool ShowLatestAnimals
        {
            get { return _showLatestAnimals; }
            set { SetProperty(ref _showLatestAnimals, value); }
        }

        public bool NfcOnDemandSupported
        {
            get { return _nfcOnDemandSupported; }
            set { SetProperty(ref _nfcOnDemandSupported, value); }
        }

        #endregion

        #region Commands

        public ICommand OnItemSelectedCommand { get; set; }

        public ICommand SearchCommand { get; set; }

        public ICommand ClearRecentSearchesCommand { get; set; }
        
        public ICommand OnAppearingCommand { get; set; }
        
        public ICommand NfcOnDemandScanCommand { get; set; }

        #endregion
        
        /// <summary>
        /// Serialises the body of OnItemSelected, which can be reached from a list tap and from
        /// SelectFirstResult.
        /// </summary>
        private readonly object _itemSelectedLock = new object();

        #region Ctor

        public MainSearchPageViewModel(INavigationService navigationService, IEventAggregator eventAggregator, IKeyboardProvider keyboardProvider,
            IDeviceIDProvider deviceIdProvider, LoggingService loggerProvider, AppAnalyticsService analyticsService, LocalService localService, 
            AnimalService animalService, DialogService dialogService, LoginService loginService, CloudService cloudService, ConnectivityService connectivityService, INfcProvider nfcProvider) 
            : base(navigationService, loggerProvider, analyticsService, localService, dialogService, loginService, deviceIdProvider, cloudService, connectivityService)
        {
            _eventAggregator = eventAggregator;
            _animalService = animalService;
            _nfcProvider = nfcProvider;
            _keyboardProvider = keyboardProvider;

            // These aggregator subscriptions last as long as the view model; only the reader
            // subscriptions are toggled later.
            EventsSubscribe();
            InitCommands();
            Init();
        }

        #endregion

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            // Clearing the text runs OnSearchTextChanged, which brings back the recent-animals
            // list. The reader handlers are then removed so tags scanned on other pages are not
            // handled here.
            SearchText = string.Empty;
            ReaderEventsUnsubscribe();
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            ReaderEventsSubscribe();

            // On a first visit before animals are loaded, IsBusy stays true for the whole load;
            // GetActiveAnimals clears it when it finishes, even after a failure.
            if (!_animalService.IsAnimalsLoaded)
            {
                IsBusy = true;
                await GetActiveAnimals();
            }
            else
            {
                IsBusy = false;
            }


        }
        private void EventsSubscribe()
        {
            // Tab switches decide whether this page should be listening to the NFC and keyboard
            // readers.
            _eventAggregator.GetEvent<TabbedPageChanged>().Subscribe(OnTabbedPageChanged);
            _eventAggregator.GetEvent<AnimalsLoadingStartedEvent>().Subscribe(OnAnimalsLoadingStarted);
            _eventAggregator.GetEvent<AnimalsLoadingCompletedEvent>().Subscribe(async b => await OnAnimalsLoadingCompleted(b));
            _eventAggregator.GetEvent<RecentSearchedAnimalsChangedEvent>().Subscribe(UpdateLatestSelectedAnimals);
        }

        private void OnTabbedPageChanged(HomeViewModel vm)
        {
            // Only these two view model types change the subscriptions; any other tab leaves them
            // as they are.
            if(vm is ListsPageViewModel)
            {
                ReaderEventsUnsubscribe();
            }
            else if (vm is MainSearchPageViewModel)
            {
                ReaderEventsSubscribe();
            }
        }

        private void Init()
        {
            Logger?.ReportVerbose(LogCategory, "Init for MainSerachPageViewModel");
            // The on-demand scan button is offered only on iOS, and only when the NFC provider
            // reports support.
            NfcOnDemandSupported = DeviceInfo.Platform == DevicePlatform.iOS && _nfcProvider.IsNfcOnDemandSupported();
            UpdateLatestSelectedAnimals();
        }

        private void OnKeyDownEventKeyboardProvider(object sender, string input)
        {
            Logger?.ReportDebug(LogCategory, $"KeyDownEvent_KeyboardProvider: {input}");
            // Wand input is handled just like a scanned tag.
            SearchByTag(input, InputMethod.Wand);
        }

        private void OnNewNfcTag(string tag)
        {
            Logger?.ReportDebug(LogCategory, $"New Nfc tag received: {tag}");
            try
            {
          
                // A tag equal to the current SearchText, or one that arrives while busy, is
                // dropped, so repeated reads of the same tag do not search and navigate again.
                // Because SearchText has its spaces stripped, a tag "12 34" never equals a stored
                // "1234" and is searched again.
                if((SearchText != null && SearchText.Equals(tag)) || IsBusy)
                {
                    return;
                }
                Logger?.ReportDebug(LogCategory, $"New Nfc tag received but ignored. {nameof(SearchText)}={SearchText}. tag={tag} {nameof(IsBusy)}={IsBusy}");
                SearchByTag(tag, InputMethod.NfcReader);
            }
            catch (Exception ex)
            {
                Logger?.ReportError(LogCategory, $"OnNewNfcTag Failed! {ex.Message}");
            }
        }

        
        /// <summary>
        /// The order matters. _innerSearch brackets the assignment so the setter's search keeps
        /// ShowLatestAnimals unchanged. That setter search runs with the old input method, so
        /// _inputMethod is set afterwards and the search is run again with the reader's method.
        /// When animals are loaded, OnSearchTextChanged has no await before it fills SearchResults,
        /// so SelectFirstResult already sees the new results.
        /// </summary>
        private void SearchByTag(string input, InputMethod inputMethod)
        {
            try
            {
                // Vibration gives physical feedback that a tag or wand read was received.
                Vibration.Vibrate();
                _innerSearch = true;
                SearchText = input;
                _innerSearch = false;
                _inputMethod = inputMethod;
                OnSearchTextChanged();
                SelectFirstResult();

                _inputMethod = InputMethod.Keyboard;
            }
            catch (Exception ex)
            {
                Logger?.ReportError(LogCategory, $"SearchByTag Failed! {ex.Message}");
            }
        }

        private void ReaderEventsSubscribe()
        {
            if(_readerEventsSubscribed)
            {
                return;
            }
            _readerEventsSubscribed = true;
            _eventAggregator.GetEvent<NfcTagDiscoveredEvent>().Subscribe(OnNewNfcTag);
            _keyboardProvider.KeyDownEvent += OnKeyDownEventKeyboardProvider;
        }

        private void ReaderEventsUnsubscribe()
        {
            if(!_readerEventsSubscribed)
            {
                return;
            }
            _readerEventsSubscribed = false;
            _eventAggregator.GetEvent<NfcTagDiscoveredEvent>().Unsubscribe(OnNewNfcTag);
            _keyboardProvider.KeyDownEvent -= OnKeyDownEventKeyboardProvider;
        }

        private void OnAnimalsLoadingStarted()
        {
            IsBusy = true;
        }

        /// <summary>
        /// IsBusy is cleared first so the page is usable whatever the outcome. A successful load
        /// refreshes the recent list, and a failed one shows the connection error on the main
        /// thread.
        /// </summary>
        private async Task OnAnimalsLoadingCompleted(bool ok)
        {
            try
            {
                IsBusy = false;
                if (ok)
                {
                    Logger?.ReportDebug(LogCategory,"Animals loading completed successfully");
                    await Refresh();
                }
                else
                {
                    Logger?.ReportDebug(LogCategory,"Animals loading completed failed!");
                    Device.BeginInvokeOnMainThread(async () => await DialogService.DisplayConnectionErrorMsgAsync(IsNotConnected));
                }
            }
            catch (Exception ex)
            {
                Logger.ReportError(LogCategory, $"{nameof(OnAnimalsLoadingCompleted)} failed!{ex}");
            }
            

        }

        private void InitCommands()
        {
            Logger?.ReportVerbose(LogCategory, "InitCommands in MainSearchPageViewModel");
            OnItemSelectedCommand = new Command<ItemTapCommandContext>(OnItemSelected);
            SearchCommand = new Command(OnSearchCommand);
            ClearRecentSearchesCommand = new Command(OnClearRecentSearchesCommand);
            NfcOnDemandScanCommand = new Command(NfcOnDemandScan);
            // The async lambda lets OnAppearing's exceptions be caught inside it rather than being
            // lost by the command.
            OnAppearingCommand = new Command(async () => await OnAppearing());
        }

        private async Task OnAppearing()
        {
            try
            {
                // When the login must be renewed, the leading slash makes Prism navigate
                // absolutely to the splash page, replacing the navigation stack, and nothing is
                // refreshed.
                if (LoginService.LoginRenewRequired)
                {
                    await NavigationService.NavigateAsync($"/NavigationPage/{AppPages.SplashPage}");
                    return;
                }
                await Refresh();
            }
            catch (Exception ex)
            {
                Logger.ReportError(LogCategory, $"{nameof(OnAppearing)} failed! {ex.Message}");
            }
        }

        private void NfcOnDemandScan()
        {
            Logger.ReportDebug(LogCategory, $"{nameof(NfcOnDemandScan)} called. calling to NfcProvider.{nameof(INfcProvider.StartOnDemandScanning)}()");
          
            try
            {
                // Any exception from starting the scan is logged and not thrown back to the
                // command.
                _nfcProvider?.StartOnDemandScanning();
            }
            catch (Exception ex)
            {
                Logger.ReportError(LogCategory, ex);
            }
        }

        /// <summary>
        /// This is async void and is called from the setter, from SearchByTag and from the clear
        /// command, so every failure is caught here. Results are emptied first, so a failed lookup
        /// leaves an empty list.
        /// </summary>
        private async void OnSearchTextChanged()
        {
            try
            {
                Logger?.ReportVerbose(LogCategory, $"{nameof(OnSearchTextChanged)} was fired");
                SearchResults = new ObservableCollection<Animal>();

                if (!_innerSearch)
                {
                    ShowLatestAnimals = string.IsNullOrEmpty(SearchText);
                }

                if (string.IsNullOrEmpty(SearchText) || (SearchText.Length < 1 && _inputMethod != InputMethod.NfcReader))
                {
                    Logger?.ReportVerbose(LogCategory,$"Search text = {SearchText} and the number of chars is lower than {1}." + " Showing Latests seleceted animals");
                    UpdateLatestSelectedAnimals();
                    return;
                }

                // When no animals are loaded the user is told about the connection, a reload is
                // tried, and the search text is cleared if it still yields nothing. IsBusy is set
                // here and cleared by the reload's AnimalsLoadingCompletedEvent.
                if (!_animalService.HasAnimals)
                {
                    await DialogService.DisplayConnectionErrorMsgAsync(IsNotConnected);
                    IsBusy = true;
                    await _animalService.Init();
                    if (!_animalService.HasAnimals)
                    {
                        SearchText = string.Empty;
                        return;
                    }
                }

                // GetAnimals picks the tag type from the input method and the text length.
                var animals = GetAnimals();
                SearchResults = new ObservableCollection<Animal>(animals);
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and tracked, the user sees the connection
                // message, and animals are reloaded. Clearing the text then re-enters this method
                // through the setter with empty text, which shows the recent animals.
                Logger?.ReportFatal(LogCategory, ex);
                var analytics = new AppAnalyticsError(ex);
                AnalyticsService?.TrackError(analytics);
                try
                {
                    await DialogService.DisplayConnectionErrorMsgAsync(IsNotConnected);
                    IsBusy = true;
                    await _animalService.Init();
                    SearchText = string.Empty;
                }
                catch (Exception exception)
                {
                    Logger?.ReportError(LogCategory, exception);
                }
            }
        }

        private void UpdateLatestSelectedAnimals()
        {
            try
            {
                // At most 25 recent animals are shown. They are read on the calling thread, and
                // the bound properties are changed on the main thread.
                var recent = LocalService?.GetRecentSearchedAnimals()?.Take(25).ToList();

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (recent != null && recent.Count > 0)
                    {
                        SearchResults = new ObservableCollection<Animal>(recent);
                        ShowLatestAnimals = true;
                    }
                    else
                    {
                        // With no recent animals only the flag is cleared, and SearchResults keeps
                        // whatever it already held.
                        ShowLatestAnimals = false;
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.ReportError(LogCategory, "ShowLatestSelectedAnimals failed! " + ex);
            }
        }

        private IList<Animal> GetAnimals()
        {
            // NfcReader input always searches Active tags. Otherwise length decides: "1234567" (7
            // characters) searches Passive tags and "123" searches with TagType.None. A null
            // SearchText gives a null length, the comparison is false, and None is used.
            if (_inputMethod == InputMethod.NfcReader)
            {
                return _animalService.GetAnimals(SearchText, TagType.Active);
            }
            if (SearchText?.Length >= 7)
            {
                return _animalService.GetAnimals(SearchText, TagType.Passive);
            }
            return _animalService.GetAnimals(SearchText, TagType.None);

        }

        private void OnItemSelected(ItemTapCommandContext context)
        {
            // Busy also covers animal loading, so a tap during a load or during another selection
            // is ignored.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            try
            {
                lock (_itemSelectedLock)
                {
                    var animal = context.Item as Animal;
                    // A non-Animal item, or the animal already being handled, ends the call early.
                    // IsBusy is reset here because the reset at the end of the method is not
                    // reached.
                    if (animal == null || Equals(_currentSelection, animal))
                    {
                        IsBusy = false;
                        return;
                    }

                    _currentSelection = animal;


                    Logger?.ReportVerbose(LogCategory, $"OnSelecedResultCommand was called with selection:{animal}");

                    // The success event records how the search was entered, the search and
                    // animal-id lengths and how many results were shown.
                    var analyticsEvent = new AppAnalyticsEvent("MainSearch", "Success");
                    analyticsEvent.Properties.InputMethod = _inputMethod.ToString();
                    analyticsEvent.Properties.NumOfSearchCharecters = SearchText?.Length ?? 0;
                    analyticsEvent.Properties.NumOfSelectedAnimalCharecters = animal?.AnimalId.Length;
                    analyticsEvent.Properties.ResultCount = SearchResults?.Count ?? 0;
                    AnalyticsService?.TrackEvent(analyticsEvent);

                    Logger?.ReportVerbose(LogCategory, $"About to call to {nameof(AnimalService)}.{nameof(AnimalService.GetAnimal)} for {animal}");
                    // Navigation is only posted to the main thread, so the resets after the lock
                    // run before the animal page opens. The page receives the animal and LoadData
                    // set to true.
                    Device.BeginInvokeOnMainThread(async () => await NavigationService.NavigateAsync(AppPages.AnimalPage.ToString(), ("animal", animal), ("LoadData", true)));
                }

            }
            catch (Exception ex)
            {
                Logger?.ReportError(LogCategory, ex);
                var analytics = new AppAnalyticsError(ex);
                AnalyticsService?.TrackError(analytics);
            }
            // Reached after a started selection whether it succeeded or threw, returning the
            // selection, input method and busy state to their defaults.
            _currentSelection = null;
            _inputMethod = InputMethod.Keyboard;  // returns to default;
            IsBusy = false;
        }

        private void OnSearchCommand()
        {
            Logger?.ReportVerbose(LogCategory, "OnSerachCommand was called.");
            // The recent list is flagged visible only when the text is empty, and that case ends
            // here without a lookup.
            ShowLatestAnimals = string.IsNullOrEmpty(SearchText);

            if (string.IsNullOrEmpty(SearchText))
            {
                Logger?.ReportVerbose(LogCategory, "Search text is empty. ignoring reqeuest");
                return;
            }

            Logger?.ReportVerbose(LogCategory, "Asking for animals from the AnimalBL for search text: " + SearchText);

            var animals = GetAnimals();
            var animalsArr = animals is List<Animal> ? ((List<Animal>)animals).ToArray() : new Animal[0];

            
            if (animals != null)
            {
                SearchResults = new ObservableCollection<Animal>(animalsArr);
            }
            
            Logger?.ReportVerbose(LogCategory, $"Results for query for text: {SearchText} is {(animals != null ? $"{animalsArr.Count()}" : "Null")}");

            SearchResults = new ObservableCollection<Animal>(animalsArr);
            // A search that yields exactly one animal opens it directly.
            SelectFirstResult();
        }

        private void SelectFirstResult()
        {
            // Exactly one result is treated as a tap on it; zero or several results stay in the
            // list for the user to choose.
            if (SearchResults?.Count == 1)
            {
                OnItemSelected(new ItemTapCommandContext(SearchResults.First()));
            }
        }

        private void OnClearRecentSearchesCommand()
        {
            Logger?.ReportVerbose(LogCategory, "Request to clear recent searches was called");
            LocalService?.ClearRecentSearchedAnimals();
            // Running the search again rebuilds the list for the current text. With empty text the
            // now-empty recent list hides the recent view.
            OnSearchTextChanged();
        }

        private async Task GetActiveAnimals()
        {

            Logger?.ReportVerbose(LogCategory, "Trying to Get Active Animals from MainSerachViewModel");
            try
            {
                await _animalService.LoadActiveAnimals();
            }
            catch (Exception exception)
            {
                Logger?.ReportError(LogCategory, exception);
                var analytics = new AppAnalyticsError(exception);
                AnalyticsService?.TrackError(analytics);
            }
            // Runs after success or a caught failure, so the busy state set in OnNavigatedTo is
            // always released.
            IsBusy = false;
            Logger?.ReportVerbose(LogCategory, "Get Active Animals from MainSerachViewModel was successful");
        }

        private async Task Refresh()
        {
            _currentSelection = null;  //for case of freezing isBusy
            // Brings the stored recent searches in line with the active animals. Items with no
            // matching active animal are skipped, and only changes to group or status are saved.
            var recent = LocalService?.GetRecentSearchedAnimals();
            
            if (recent == null || _animalService.ActiveAnimals == null)
            {
                return;
            }

            foreach (var recentItem in recent)
            {
                // Each recent item is looked up by its integer id, one lookup per item.
                var animal = _animalService.GetActiveAnimal(recentItem.AnimalIdAsInt);  //Naive approach
                if(animal == null)
                {
                    continue;
                }
                // For example, a recent item stored with group 3 whose active animal is now in
                // group 5 is updated to 5 in memory and saved through LocalService.
                if (recentItem.GroupNumber != animal.GroupNumber || recentItem.AnimalStatus != animal.AnimalStatus)
                {
                    recentItem.AnimalStatus = animal.AnimalStatus;
                    recentItem.GroupNumber = animal.GroupNumber;
                    LocalService?.UpdateRecentSearchedAnimal(animal);
                }
            }

            //If there are no animal in the AnimalService we try to Init
            if (!_animalService.HasAnimals)
            {
                await _animalService.Init();    
            }
        }
    }
}
