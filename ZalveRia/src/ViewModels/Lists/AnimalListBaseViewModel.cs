/*
 * Base view model for the animal list pages. It holds the loaded Animals, a filtered SearchResults
 * view, the grouping and sorting descriptors, and the tap command that opens an animal's page.
 * Setting SearchText reruns the search over Animals. Setting Animals calls the overridable
 * CheckNum hook so a derived class can react to the new count. Taps are guarded by the
 * SelectedResultsInProgress flag, a lock and the remembered last selection. OnNavigatedTo clears
 * that selection so the same animal can be opened again after coming back to the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZalveRia.Enums;
using ZalveRia.Models;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Navigation;
using Telerik.XamarinForms.Common;
using Telerik.XamarinForms.DataControls.ListView;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Lists
{
    public abstract class AnimalListBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// Exposed to derived classes; the list page reads its locally stored list of animals
        /// through it.
        /// </summary>
        internal readonly LocalService LocalService;
        private IList<Animal> _animals;
        /// <summary>
        /// The last animal opened by a tap. A later tap on an equal animal is ignored until
        /// OnNavigatedTo resets this to null.
        /// </summary>
        private Animal _currentSelection;
        private ObservableCollection<GroupDescriptorBase> _groupDescriptors;
        private ObservableCollection<SortDescriptorBase> _sortDescriptors;
        private string _listHeader;
        protected ListType _listType;
        private ObservableCollection<Animal> _searchResults;
        private string _searchText;
        private bool _selectedResultsInProgress;
        /// <summary>
        /// Serializes the body of the tap handler, while the SelectedResultsInProgress flag turns
        /// away taps that arrive while one is already being handled.
        /// </summary>
        private readonly object _itemSelectedLock = new object();

        protected AnimalListBaseViewModel(INavigationService navigationService,
            LoggingService loggerProvider, AppAnalyticsService analyticsService, LocalService localService, ConnectivityService connectivityService) : base(
            navigationService, loggerProvider, analyticsService,connectivityService)
        {
            this.LocalService = localService;
            this.InitCommands();
            // Starts with an empty list rather than null, so searching and counting have a list to
            // work on before any data loads. This assignment already runs CheckNum.
            this.Animals = new List<Animal>();
        }

        /// <summary>
        /// Init view model commands.
        /// </summary>
        private void InitCommands()
        {
            this.ItemTapCommand = new Command<ItemTapCommandContext>(this.OnItemSelectedCommand);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                // The search runs on every assignment, even when the same value is set again,
                // because this call does not depend on whether SetProperty reported a change.
                OnSearchTextChanged();
            }
        }

        public ObservableCollection<Animal> SearchResults
        {
            get => _searchResults;
            set => SetProperty(ref _searchResults, value);
        }

        public ListType ListType
        {
            get => _listType;
            set => SetProperty(ref _listType, value);
        }

        public IList<Animal> Animals
        {
            get
            {
                return this._animals;
            }

            set
            {
                SetProperty(ref _animals, value);
                // Every new list passes through CheckNum. For example, the list page marks itself
                // partial when more than 100 animals arrive.
                this.CheckNum();
            }
        }

        public string ListHeader
        {
            get
            {
                return this._listHeader;
            }

            set
            {
                this.SetProperty(ref _listHeader, value);
            }
        }

        public ObservableCollection<GroupDescriptorBase> GroupDescriptors
        {
            get
            {
                return this._groupDescriptors;
            }

            set
            {
                this.SetProperty(ref _groupDescriptors, value);
            }
        }

        public ObservableCollection<SortDescriptorBase> SortDescriptors
        {
            get
            {
                return this._sortDescriptors;
            }

            set
            {
                this.SetProperty(ref _sortDescriptors, value);
            }
        }

        public bool SelectedResultsInProgress
        {
            get
            {
                return this._selectedResultsInProgress;
            }

            set
            {
                this.SetProperty(ref _selectedResultsInProgress, value);
            }
        }

        public ICommand ItemTapCommand { get; set; }

        /// <summary>
        /// Update the search view on changes in user's selections.
        /// </summary>
        public void OnSearchTextChanged()
        {
            try
            {
                Logger?.ReportVerbose("View Models", "OnSearchTextChanged was fired");
                // An empty search shows the whole Animals list, with no filter and no cap.
                if (string.IsNullOrEmpty(SearchText) || SearchText.Length < 1)
                {
                    Logger?.ReportVerbose("View Models", $"Search text = {SearchText} and the number of chars is lower than {1}. Showing Latests seleceted animals");
                    SearchResults = new ObservableCollection<Animal>(Animals);
                    return;
                }

                // Seven or more characters are matched against the ends of the passive tags;
                // shorter text is matched against the start of the animal id's digits. For
                // example, "1234567" searches the tags and "12" searches the ids.
                var searchResults = SearchText?.Length >= 7 ? this.GetAnimals(SearchText, true) : this.GetAnimals(SearchText);

                // GetAnimals returns null when Animals is null or the query throws; the previous
                // results then stay on screen.
                if (searchResults != null)
                {
                    SearchResults = new ObservableCollection<Animal>(searchResults);
                }
            }
            catch (Exception e)
            {
                Logger?.ReportFatal("View Models", e);
            }
        }

        /// <summary>
        /// Selection command implementation.
        /// </summary>
        /// <param name="context">Selection command context.</param>
        private void OnItemSelectedCommand(ItemTapCommandContext context)
        {
            // A tap that arrives while another is being handled is dropped, not queued.
            if (SelectedResultsInProgress)
            {
                return;
            }

            SelectedResultsInProgress = true;
            try
            {
                lock (_itemSelectedLock)
                {
                    var item = context.Item;
                    var selectedAnimal = item as Animal;
                    // Items that are not Animal, and a repeat of the last opened animal, end here,
                    // with the flag cleared before returning.
                    if (selectedAnimal == null || object.Equals(_currentSelection, selectedAnimal))
                    {
                        this.SelectedResultsInProgress = false;
                        return;
                    }

                    _currentSelection = selectedAnimal;
                    this.Logger?.ReportVerbose("View Models", "OnSelectedCommand was called with selection animalId:" + selectedAnimal.AnimalId);
                    this.Logger?.ReportVerbose("View Models",
                        $"About to call to Animal Service.GetAnimalInfo for {selectedAnimal}");
                    // Navigation is queued on the UI thread and passes the animal plus LoadData so
                    // the target page loads its own data. The lock and the flag are released as
                    // soon as it is queued, not after the page opens.
                    Device.BeginInvokeOnMainThread(async () =>
                        await this.NavigationService.NavigateAsync(AppPages.AnimalPage.ToString(),("Animal", selectedAnimal), ("LoadData", true)));
                }
            }
            catch(Exception e)
            {
                // Errors are only logged, and the flag is still cleared below, so one failed tap
                // does not block later taps.
                this.Logger?.ReportError("View Models", e);
            }

            this.SelectedResultsInProgress = false;
        }

        /// <summary>
        /// Chechk the list of animals.
        /// </summary>
        public virtual void CheckNum()
        {

        }

        /// <summary>
        /// Get filtered list of animals out of the liste numebr.
        /// </summary>
        /// <param name="searchText">Liste numebr to filter animals.</param>
        /// <param name="searchPassiveTag">Indication to filter animals by tag.</param>
        /// <returns></returns>
        internal IList<Animal> GetAnimals(string searchText, bool searchPassiveTag = false)
        {
            try
            {
                // Both passive tags are compared by suffix. An animal matches if either tag ends
                // with the text, and null tags are skipped.
                if (searchPassiveTag)
                {
                    // Take(25) runs before OrderBy, so the result is the first 25 matches in list
                    // order, then sorted by AnimalId as a string.
                    return Animals?.Where(animal =>
                                animal.PassiveTag1 != null && animal.PassiveTag1.EndsWith(searchText)
                                    || animal.PassiveTag2 != null && animal.PassiveTag2.EndsWith(searchText)).Take(25)
                                .OrderBy(animal => animal.AnimalId).ToList();
                }

                // Only the digits of AnimalId are kept before the prefix test. An id such as
                // "A-1203" becomes "1203" and matches a search for "12".
                return Animals?.Where(animal =>
                            string.Join("", animal.AnimalId.ToCharArray().Where(char.IsDigit)).StartsWith(searchText)).Take(25)
                            .OrderBy(animal => animal.AnimalId).ToList();
            }
            catch (Exception ex)
            {
                this.Logger?.ReportError("Business Logic", ex);
            }

            // Reached only after a logged exception; the caller treats null as having no new
            // results.
            return null;
        }

        /// <summary>
        /// Called when the ViewModel is navigated to.
        /// This is the place where most of the work for synchronizing the View with the ViewModel should take place.
        /// </summary>
        /// <param name="parameters"></param>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Cleared on every arrival, so tapping the animal opened last works again after
            // navigating back.
            _currentSelection = null;
        }
    }
}
