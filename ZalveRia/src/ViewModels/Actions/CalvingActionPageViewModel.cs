/*
 * Builds one calving record for the current animal from the chosen date, time, manner of calving,
 * group and up to two offspring forms. The constructor registers the commands and then runs Init,
 * which fills the sorted manner list, creates the two offspring view models and subscribes to
 * their Changed events. Those events roll up into the page's IsChanged flag. On save, only the
 * offspring whose gender is not None are converted and counted. The record is passed as a one-item
 * list to SaveActionAsync. Any exception clears IsBusy and is sent to analytics instead of being
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ZalveRia.ViewModels.Actions
{
    public class CalvingActionPageViewModel : ActionPageViewModel
    {
        /// <summary>
        /// Defaults to today with the time part stripped, taken when the view model is constructed.
        /// </summary>
        DateTime _selectedDate = DateTime.Now.Date;

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
        }

        /// <summary>
        /// Time of day at construction; it is saved separately from SelectedDate, which holds only
        /// the date.
        /// </summary>
        TimeSpan _selectedTime = DateTime.Now.TimeOfDay;

        public TimeSpan SelectedTime
        {
            get => _selectedTime;
            set => SetProperty(ref _selectedTime, value);
        }

        /// <summary>
        /// Null means no group was entered; the save sends 0 in that case.
        /// </summary>
        int? _currentGroup;

        public int? CurrentGroup
        {
            get => _currentGroup;
            set => SetProperty(ref _currentGroup, value);
        }

        List<MannerOfCalvingModel> _mannerOfCalvingList;

        public List<MannerOfCalvingModel> MannerOfCalvingList
        {
            get => _mannerOfCalvingList;
            set => SetProperty(ref _mannerOfCalvingList, value);
        }

        OffspringViewModel _firstOffspring;

        public OffspringViewModel FirstOffspring
        {
            get => _firstOffspring;
            set => SetProperty(ref _firstOffspring, value);
        }

        OffspringViewModel _secondOffspring;

        public OffspringViewModel SecondOffspring
        {
            get => _secondOffspring;
            set => SetProperty(ref _secondOffspring, value);
        }

        /// <summary>
        /// Stays null until the user picks an entry; the save then falls back to
        /// MannerOfCalving.Normal.
        /// </summary>
        MannerOfCalvingModel _selectedMannerOfCalving;

        public MannerOfCalvingModel SelectedMannerOfCalving
        {
            get => _selectedMannerOfCalving;
            set => SetProperty(ref _selectedMannerOfCalving, value);
        }

        public CalvingActionPageViewModel(INavigationService navigationService,
            LoggingService loggerProvider,
            AppAnalyticsService analyticsService,
            AnimalService animalService,
            NetworkService actionService,
            ConnectivityService connectivityService,
            DialogService dialogService,
            IEventAggregator aggregator) : base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, aggregator)
        {
            // The page is marked busy before the commands and lists are set up.
            IsBusy = true;

            RegisterCommands();

            Init();
        }

        public ICommand SaveCalvingActionCommand { get; set; }
        public ICommand SelectMannerOfCalvingCommand { get; set; }

        void RegisterCommands()
        {
            // Wraps the async save so the UI command can start it; the save reports its own errors
            // through its catch block.
            SaveCalvingActionCommand = new Command(async () => await OnSaveCalvingActionCommand());
            SelectMannerOfCalvingCommand = new Command<MannerOfCalvingModel>(OnSelectMannerOfCalvingCommand);
        }

        void OnSelectMannerOfCalvingCommand(MannerOfCalvingModel selectedMannerOfCalving)
        {
            SelectedMannerOfCalving = selectedMannerOfCalving;
        }

        void Init()
        {
            // Seven fixed entries, each pairing an enum value with its translated display text.
            MannerOfCalvingList = new List<MannerOfCalvingModel>
            {
                new MannerOfCalvingModel {MannerOfCalving = MannerOfCalving.PrematureCalving, DisplayText = AppResources.MannerOfCalvingPrematureCalving},
                new MannerOfCalvingModel {MannerOfCalving = MannerOfCalving.Abortion, DisplayText = AppResources.MannerOfCalvingAbortion},
                new MannerOfCalvingModel {MannerOfCalving = MannerOfCalving.Cesarian, DisplayText = AppResources.MannerOfCalvingCesarian},
                new MannerOfCalvingModel {MannerOfCalving = MannerOfCalving.Difficult, DisplayText = AppResources.MannerOfCalvingDifficult},
                new MannerOfCalvingModel {MannerOfCalving = MannerOfCalving.HindPosition, DisplayText = AppResources.MannerOfCalvingHindPosition},
                new MannerOfCalvingModel {MannerOfCalving = MannerOfCalving.Irregular, DisplayText = AppResources.MannerOfCalvingIrregular},
                new MannerOfCalvingModel {MannerOfCalving = MannerOfCalving.Normal, DisplayText = AppResources.MannerOfCalvingNormal}
            };

            // Sorts with an ordinal comparison, so the order follows the character codes of the
            // current language's strings rather than culture rules; for example "Z…" sorts before
            // "a…".
            MannerOfCalvingList?.Sort((x, y) => string.Compare(x.DisplayText, y.DisplayText, StringComparison.Ordinal));

            // Forms are labelled with the translated word plus " 1" and " 2".
            FirstOffspring = new OffspringViewModel {Name = AppResources.Offspring + " 1"};
            SecondOffspring = new OffspringViewModel {Name = AppResources.Offspring + " 2"};

            // These calls run before the Changed handlers below are attached, so anything they
            // raise never reaches Changed.
            FirstOffspring.AcceptChanges();
            SecondOffspring.AcceptChanges();

            FirstOffspring.Changed += Changed;
            SecondOffspring.Changed += Changed;
        }

        async Task OnSaveCalvingActionCommand()
        {
            try
            {
                IsBusy = true;

                // Ends up equal to the number of entries added to Offsprings, so it is 0, 1 or 2.
                var offspringAmount = 0;

                var calvingAction = new CalvingAction
                {
                    Time = SelectedTime,
                    CurrentDate = SelectedDate.Date,
                    AnimalId = Action.Animal.AnimalIdAsInt,
                    Manner = SelectedMannerOfCalving?.MannerOfCalving ?? MannerOfCalving.Normal,
                    NewGroup = CurrentGroup ?? 0,
                    Offsprings = new List<Offspring>()
                };

                // A gender of None marks an unused form, which is skipped. If only the second form
                // has a gender, the list holds one offspring and the amount is 1.
                if (FirstOffspring.Model.SelectedGender != Gender.None)
                {
                    var offspring = SetOffspring(FirstOffspring);

                    calvingAction.Offsprings.Add(offspring);

                    offspringAmount++;
                }

                if (SecondOffspring.Model.SelectedGender != Gender.None)
                {
                    var offspring = SetOffspring(SecondOffspring);

                    calvingAction.Offsprings.Add(offspring);

                    offspringAmount++;
                }

                // Set after both checks so it matches the final list.
                calvingAction.OffspringAmount = offspringAmount;

                // Save the calving action
                await SaveActionAsync(new List<BaseAction> {calvingAction});
            }
            catch (Exception e)
            {
	            // Clears the busy flag so the page does not stay blocked; the error is tracked,
	            // and no message is shown from here.
	            IsBusy = false;

	            AnalyticsService?.TrackError(new AppAnalyticsError(e));
            }
        }

        /// <summary>
        /// Copies the form's model into a new Offspring. State and Destiny are set only when a
        /// selection exists and otherwise keep Offspring's defaults. Group and Herd become 0 and
        /// the registration number becomes an empty string when they are null.
        /// </summary>
        Offspring SetOffspring(OffspringViewModel offspringViewModel)
        {
            var offspring = new Offspring
            {
                OffaspringId = offspringViewModel.Model.OffspringId,
                Gender = offspringViewModel.Model.SelectedGender,
            };

            if (offspringViewModel.Model.SelectedState != null)
                offspring.State = offspringViewModel.Model.SelectedState.State;
            
            if (offspringViewModel.Model.CalvingDestination != null)
                offspring.Destiny = offspringViewModel.Model.CalvingDestination.Destination;

            // A null group or herd is sent as 0.
            offspring.Group = offspringViewModel.Model.Group ?? 0;
            offspring.Herd = offspringViewModel.Model.Herd ?? 0;

            offspring.RegistrationNumber = offspringViewModel.Model.RegistrationNumber ?? string.Empty;

            return offspring;
        }

        /// <summary>
        /// Combines the flags with OR onto the current value, so IsChanged never goes back to false
        /// here. Once either offspring has reported a change, the flag stays true even if that
        /// offspring is reverted later.
        /// </summary>
        void Changed(object sender, EventArgs args)
        {
            IsChanged = IsChanged || FirstOffspring.IsChanged || SecondOffspring.IsChanged;
        }
    }
}
