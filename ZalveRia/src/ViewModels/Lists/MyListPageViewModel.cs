/*
 * View model for the page listing the user's saved animals. On navigation it loads the locally
 * stored list, refreshes each entry's status and group number from the animal service, and fills
 * Animals and SearchResults. Commands let the view clear the whole list after a confirmation
 * dialog, flag one animal for removal, and then remove it. Changes are written to LocalService
 * first, then the list is reloaded or OnSearchTextChanged is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Enums;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Lists
{
    public class MyListPageViewModel : AnimalListBaseViewModel
    {
        private readonly AnimalService _animalService;
        private readonly PageDialogService _dialogService;

        public MyListPageViewModel(INavigationService navigationService, LoggingService loggerProvider, AppAnalyticsService analyticsService,
                LocalService localService, AnimalService animalService, PageDialogService dialogService, ConnectivityService connectivityService) : 
            base(navigationService, loggerProvider, analyticsService, localService, connectivityService)
        {
            _animalService = animalService;
            _dialogService = dialogService;
            InitCommands();
        }


        #region Commands

        public ICommand ClearListCommand { get; set; }
        public ICommand RemoveFromFavoritesCommand { get; set; }
        public ICommand EnableRemovalCommand { get; set; }

        private void InitCommands()
        {
            ClearListCommand = new Command(async () => await ClearList());
            RemoveFromFavoritesCommand = new Command<Animal>(RemoveFromFavorites);
            EnableRemovalCommand = new Command<Animal>(EnableRemoval);
        }

        private async Task ClearList()
        {
            // Returns early so no confirmation dialog appears when there is nothing to clear.
            if (Animals == null || Animals.Count == 0) return;

            var okToClear = await _dialogService.DisplayAlertAsync(AppResources.ClearAllMyListMessageHeader,
                AppResources.ClearAllMyListMessageMessage, AppResources.Ok, AppResources.Cancel);
            if (!okToClear) return;

            // The cast selects the dictionary overload of UpdateMyListAnimals, so the null
            // argument is not ambiguous between overloads.
            LocalService.UpdateMyListAnimals((Dictionary<int, Animal>)null);
            GetAnimals();
        }

        #endregion


        #region Events

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                base.OnNavigatedTo(parameters);
                // GetAnimals sets IsBusy back to false once loading finishes.
                IsBusy = true;

                ListHeader = AppResources.MyList;
                ListType = ListType.MyList;

                GetAnimals();
                // Runs after GetAnimals so it works on the freshly loaded list.
                OnSearchTextChanged();
            }
            catch (Exception e)
            {
                Logger.ReportError("View Models", e);
            }
        }



        #endregion


        #region Methods

        /// <summary>
        /// Reloads the list and reports its count to analytics as a "MyList"/"Success" event. Any
        /// exception is sent to analytics as an error instead of being rethrown.
        /// </summary>
        public void GetAnimals()
        {
            try
            {
                UpdateItems();
                IsBusy = false;

                var resultCount = Animals.Count;
                var analyticsEvent = new AppAnalyticsEvent("MyList", "Success");
                analyticsEvent.Properties.ResultCount = resultCount.ToString();
                AnalyticsService.TrackEvent(analyticsEvent);
            }
            catch (Exception err)
            {
                var error = new AppAnalyticsError(err);
                AnalyticsService?.TrackError(error);
            }

            // Clears the busy flag on the error path as well.
            IsBusy = false;
        }

        /// <summary>
        /// For each stored animal, it looks up the active animal by ID. If none is found, or the
        /// two are equal, the stored entry stays as it is. Otherwise the entry takes the current
        /// status and group number, and the current animal is written back to local storage.
        /// </summary>
        private void UpdateItems()
        {
            var myListAnimals = LocalService?.GetMyListAnimals();

            foreach (var item in myListAnimals)
            {
                var currentAnimal = _animalService.GetActiveAnimal(item.AnimalIdAsInt);

                if (currentAnimal == null || item.Equals(currentAnimal)) continue;
                item.AnimalStatus = currentAnimal.AnimalStatus;
                item.GroupNumber = currentAnimal.GroupNumber;
                LocalService?.UpdateMyList(currentAnimal);
            }

            // Animals and SearchResults are separate collections built from the same items, so
            // changing one does not change the other.
            Animals = new List<Animal>(myListAnimals);
            SearchResults = new System.Collections.ObjectModel.ObservableCollection<Animal>(Animals);
        }

        private void RemoveFromFavorites(Animal animal)
        {
            if (animal == null) return;

            // Matching on AnimalId finds the listed item even when the command parameter is a
            // different object.
            var existingAnimal = SearchResults.FirstOrDefault(a => a.AnimalId.Equals(animal.AnimalId));
            if (existingAnimal == null) return;

            existingAnimal.EnableRemovalFromFavorite = false;

            // The item must be in Animals as well as SearchResults. If IndexOf returns -1,
            // RemoveAt throws.
            Animals.RemoveAt(Animals.IndexOf(existingAnimal));
            LocalService.UpdateMyListAnimals(animal, true);
            OnSearchTextChanged();
        }

        private void EnableRemoval(Animal animal)
        {
            if (animal == null) return;
            // Flags the animal for removal. RemoveFromFavorites clears the flag again when it
            // removes the item.
            animal.EnableRemovalFromFavorite = true;
        }

        #endregion
    }
}
