/*
 * Loads one of several animal lists into the base list view model, chosen by ListType, and sets up
 * the list's header, sorting and grouping. Navigating here with a LoadData parameter runs Init to
 * reset the descriptors and search text, then GetAnimals to fetch the list from AnimalService or,
 * for MyList, from LocalService. Every list is sorted by the numeric animal id and shows at most
 * 100 items at once; longer lists are flagged as partial through CheckNum. Each load reports a
 * success or error analytics event.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Enums;
using ZalveRia.Models;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Navigation;
using Telerik.XamarinForms.Common;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using ZalveRia.Models.Animal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRia.ViewModels.Lists
{
    public class AnimalListPageViewModel : AnimalListBaseViewModel
    {
        private readonly AnimalService _animalService;
        private readonly DialogService _dialogService;
        private bool _isPartialList;
        private ObservableCollection<Animal> _selectedAnimals;

        public AnimalListPageViewModel(INavigationService navigationService,
            LoggingService loggingService, AppAnalyticsService analyticsService, AnimalService animalService, LocalService localService, ConnectivityService connectivityService, DialogService dialogService) : base(navigationService, loggingService, analyticsService, localService, connectivityService)
        {
            this._animalService = animalService;
            this._dialogService = dialogService;
            this.SelectedAnimals = new ObservableCollection<Animal>();
            this.RegisterCommands();
        }

        public void Init()
        {
            // Reset the required properties.
            this.SortDescriptors.Clear();
            this.GroupDescriptors.Clear();
            // Setting SearchText reruns the base search, so the current Animals are shown
            // unfiltered until a new load replaces them.
            this.SearchText = string.Empty;
            // Every list type is sorted by AnimalIdAsInt in ascending order; the group descriptors
            // below are added on top of this sort.
            this.SortDescriptors.Add(new PropertySortDescriptor { SortOrder = SortOrder.Ascending, PropertyName = $"{nameof(Animal.AnimalIdAsInt)}" });
            // ListType must be set before Init runs. MyList has no case here, so it keeps the
            // previous header and gets no grouping.
            switch (this.ListType)
            {
                case ListType.SortedAnimalsList:
                    this.ListHeader = AppResources.SortedAnimals;
                    this.GroupDescriptors.Add(new PropertyGroupDescriptor
                    {
                        SortOrder = SortOrder.Ascending,
                        PropertyName = $"{nameof(SortedAnimal.GroupNumber)}"
                    });
                    break;

                case ListType.VetVisitList:
                    this.ListHeader = AppResources.VetVisit;
                    // Vet visit groups use the descriptor's default sort order, while the sorted
                    // and sick lists set ascending explicitly.
                    this.GroupDescriptors.Add(new PropertyGroupDescriptor
                    {
                        PropertyName = $"{nameof(VetVisitAnimal.VetVisitName)}"
                    });
                    break;

                case ListType.InseminationList:
                    // Insemination lists get a header but no grouping.
                    this.ListHeader = AppResources.AnimalsForInsemination;
                    break;
                case ListType.SuspectedSickList:
                    this.ListHeader = AppResources.SuspectedSick;
                    this.GroupDescriptors.Add(new PropertyGroupDescriptor
                    {
                        SortOrder = SortOrder.Ascending,
                        PropertyName = $"{nameof(SickAnimalModel.Illness)}"
                    });
                    break;
            }
        }

        private void RegisterCommands()
        {
            this.ReloadListCommand = new Command(async () => await this.OnReloadListCommand());
            this.ShowExtraInfoCommand = new Command(this.OnShowExtraInfoCommand);
        }

        private async Task OnReloadListCommand()
        {
            // Clearing the search first makes the reloaded list appear unfiltered.
            this.SearchText = string.Empty;
            await GetAnimals();
        }

        private void OnShowExtraInfoCommand(object context)
        {
            // Only sorted-animal rows have extra info that can be shown or hidden; the command
            // does nothing on other list types.
            if(ListType == ListType.SortedAnimalsList)
            {
                var animal = context as SortedAnimal;
                if (animal != null)
                {
                    animal.IsVisible = !animal.IsVisible;
                }
            }
        }

        private object StringKeyExtractor(object arg)
        {
            // Returns the illness of a sick-animal row as a grouping key, or null for any other
            // item.
            return (arg as SickAnimalModel)?.Illness;
        }
        public async override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            try
            {
                  
                // Only a navigation that carries LoadData rebuilds the list; other arrivals keep
                // the list already loaded.
                if (parameters.ContainsKey("LoadData"))
                {
                    try
                    {
                        this.IsBusy = true;
                        this.Init();
                        await this.GetAnimals();
                        this.IsBusy = false;
                    }
                    catch (Exception e)
                    {
                        Logger.ReportError("View Models", e);
                    }
                }

              
            }
            catch (Exception e)
            {
                Logger.ReportError("View Models", e);
            }
        }

        public async Task GetAnimals()
        {

            this.IsBusy = true;
            // Stays empty if ListType matches no case below, and the analytics event then carries
            // that empty name.
            string analyticsType = string.Empty;
            try
            {
                switch (ListType)
                {
                    case ListType.SortedAnimalsList:
                        var sortedAnimals = await _animalService.GetSortedAnimalsList();
                        // Sorted animals are stored in numeric id order, matching the view's sort
                        // descriptor.
                        sortedAnimals = sortedAnimals.OrderBy(a => a.AnimalIdAsInt).ToList();
                        this.Animals = new List<Animal>(sortedAnimals);
                        analyticsType = "SortedAnimalsList";
                        break;

                    case ListType.VetVisitList:
                        var vetVisits = await _animalService.GetVetVisitsList();
                        this.Animals = new List<Animal>(vetVisits);
                        analyticsType = "VetVisitList";
                        break;

                    case ListType.InseminationList:
                        
                        var animalsForInsemination = await _animalService.GetAnimalForInseminationList();
                         
                        this.Animals = new List<Animal>(animalsForInsemination);
                        analyticsType = "InseminationList";
                        break;
                    case ListType.SuspectedSickList:
                        var sickAnimals = await _animalService.GetSuspectedSickList();
                        // Sick animals are stored in group number order.
                        sickAnimals = sickAnimals.OrderBy(a => a.GroupNumber).ToList();
                        this.Animals = new List<Animal>(sickAnimals);
                        analyticsType = "SuspectedSickList";
                        break;
                    case ListType.MyList:
                        // MyList is read from local storage, not through AnimalService.
                        var myList = LocalService.GetMyListAnimals();
                        this.Animals = new List<Animal>(myList);
                        SearchResults = new ObservableCollection<Animal>(myList);
                        analyticsType = "MyList";
                        break;
                }

                // Shows only the first 100 animals. For example, 150 loaded animals show 100, and
                // the Animals setter has already set IsPartialList to true through CheckNum.
                this.SearchResults = new ObservableCollection<Animal>(this.Animals.Take(100));
                this.IsBusy = false;
                var customEvent = new AppAnalyticsEvent(analyticsType, "Success");
                // ResultCount is the full loaded count, not the number of animals shown.
                customEvent.Properties.ResultCount = "" + this.Animals.Count;
                AnalyticsService.TrackEvent(customEvent);
            }
            catch(Exception ex)
            {
                this.IsBusy = false;
                // Any failure shows the connection error dialog, passed the current IsNotConnected
                // value, and is reported as an analytics error. Animals keep their previous value.
                await this._dialogService.DisplayConnectionErrorMsgAsync(this.IsNotConnected);
                var error = new AppAnalyticsError(ex);
                AnalyticsService?.TrackError(error);
            }
        }


        public override void CheckNum()
        {
            // Called by the base Animals setter. The threshold matches the 100-item cap on
            // SearchResults, so 100 animals is not partial and 101 is.
            this.IsPartialList = Animals != null && Animals.Count > 100;
        }

        public bool IsPartialList
        {
            get
            {
                return this._isPartialList;
            }
            set
            {
                this.SetProperty(ref _isPartialList, value);
            }
        }
        public ObservableCollection<Animal> SelectedAnimals
        {
            get
            {
                return this._selectedAnimals;
            }

            set
            {
                SetProperty(ref _selectedAnimals, value);
            }
        }

        /// <summary>
        /// Gets or sets the reload list view command.
        /// </summary>
        public ICommand ReloadListCommand { get; set; }
        /// <summary>
        /// Shows or hides the extra info of a sorted animal row.
        /// </summary>
        public ICommand ShowExtraInfoCommand { get; set; }
    }
}
