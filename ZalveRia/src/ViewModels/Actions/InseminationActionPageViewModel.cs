/*
 * Drives the insemination entry page: the user picks breed, reject, postpone or
 * not-for-insemination (postpone is dropped for goats and sheep), a breeder and a bull, and one
 * action is saved for the current animal. On navigation, Init fills the breeders and choice
 * buttons, then the bulls are loaded, and the breeder and bull from the last saved insemination
 * are preselected from the local store. Saving builds an InseminationAction carrying the bull id
 * for a breed, or a plain BreedingAction for any other choice. It hands that action to the base
 * SaveActionAsync with the chosen type, then records the breeder and bull as the new last event.
 */
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
    public class InseminationActionPageViewModel : ActionPageViewModel
    {
        /// <summary>
        /// Supplies the last insemination event read in OnNavigatedTo and receives a new one after
        /// each successful save.
        /// </summary>
        private readonly LocalService _localService;

        private List<User> _breeders;
        private List<Bull> _bulls;

        private List<ButtonActionItem> _actionItems;

        /// <summary>
        /// Decides which action class the save builds; Init resets it to Breed on every navigation.
        /// </summary>
        private InseminationType _selectedInseminationAction;

        private User _selectedBreeder;

        private Bull _selectedBull;

        /// <summary>
        /// Date and time default to when the view model is built, not when the page opens; the save
        /// copies the date part and the time of day into the action separately.
        /// </summary>
        private DateTime _selectedDate = DateTime.Now.Date;

        private TimeSpan _selectedTime = DateTime.Now.TimeOfDay;
        /// <summary>
        /// Display texts for the restored bull and breeder, set in OnNavigatedTo to the matched
        /// name or to empty when no match is found.
        /// </summary>
        private string _selectedBullText = string.Empty;
        private string _selectedBreederText = string.Empty;

        public InseminationActionPageViewModel(INavigationService navigationService, LoggingService loggerProvider,
            AppAnalyticsService analyticsService, AnimalService animalService, NetworkService actionService 
            , ConnectivityService connectivityService, DialogService dialogService, IEventAggregator aggregator, 
            LocalService localService)
            : base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, aggregator)
        {
            _localService = localService;

            RegisterCommands();

            IsBusy = true;
        }

        private void RegisterCommands()
        {
            SaveInseminationActionCommand = new Command(async () => await OnSaveInseminationActionCommand());
            ItemTapCommand = new Command<ItemTapCommandContext>(OnItemTapCommand);
            SuggestionBreederCommand = new Command<User>(OnSuggestionBreederCommand);
            SuggestionBullCommand = new Command<Bull>(OnSuggestionBullCommand);
        }

        /// <summary>
        /// The suggestion commands only make the picked bull or user current; they leave the
        /// matching Text property as it is.
        /// </summary>
        private void OnSuggestionBullCommand(Bull selectedBull)
        {
            SelectedBull = selectedBull;
        }

        private void OnSuggestionBreederCommand(User selectedBreeder)
        {
            SelectedBreeder = selectedBreeder;
        }

        /// <summary>
        /// Every button is cleared first so at most one stays highlighted; a tapped item of another
        /// type leaves none highlighted and keeps the previous choice.
        /// </summary>
        private void OnItemTapCommand(ItemTapCommandContext context)
        {
            foreach (var buttonAction in ActionItems)
            {
                buttonAction.IsSelected = false;
            }

            if (context.Item is InseminationButtonActionItem buttonActionItem)
            {
                buttonActionItem.IsSelected = true;
                SelectedInseminationAction = buttonActionItem.Action;
            }
        }

        private async Task OnSaveInseminationActionCommand()
        {
            try
            {
                 
                IsBusy = true;

                BreedingAction action;

                if (SelectedInseminationAction == InseminationType.Breed)
                {
                    // BullId is 0 when no bull is chosen; the string AnimalId is parsed, so a
                    // non-numeric id throws into the catch block and nothing is saved.
                    action = new InseminationAction { BullId = SelectedBull != null ? int.Parse(SelectedBull?.AnimalId) : 0 };
                }
                else
                {
                     
                    action = new BreedingAction();
                }

               // These fields are shared by both action types; the responsible person is 0 when no
               // breeder is chosen.
               action.CurrentDate = SelectedDate.Date;
               action.Time = SelectedTime;
               action.AnimalId = Action.Animal.AnimalIdAsInt;
               action.ResponsiblePersonId = SelectedBreeder?.Id ?? 0;

                await SaveActionAsync(new List<BaseAction> { action },SelectedInseminationAction);
                // Runs only if SaveActionAsync returns without throwing; it stores the bull even
                // for non-breed choices, and 0 for a missing breeder or bull, which OnNavigatedTo
                // treats as nothing to restore.
                _localService.UpdateInseminationEventHistory(new LastInseminationEvent
                {
                    BreederId = SelectedBreeder?.Id ?? 0,
                    BullId = SelectedBull?.AnimalIdAsInt ?? 0
                });
            }
            catch (Exception e)
            {

                // On failure the busy flag is cleared so the page can be used again, and the error
                // is only tracked, with no message shown here.
                IsBusy = false;
                var appError = new AppAnalyticsError(e);
                AnalyticsService?.TrackError(appError);
 
            }
        }

        /// <summary>
        /// Order matters: Init fills Breeders before the breeder lookup, and the bulls are awaited
        /// before the bull lookup; any exception skips base.OnNavigatedTo and is only logged.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                Init();
                Bulls = await AnimalService.GetBulls();
                if (_localService.LastInseminationEvent != null)
                {
                    var lastInsemination = _localService.LastInseminationEvent;
                    // This lookup always runs; a stored id of 0 with no breeder of that id leaves
                    // SelectedBreeder null and the text empty.
                    SelectedBreeder = Breeders.FirstOrDefault(b => b.Id.Equals(lastInsemination.BreederId));
                    SelectedBreederText = SelectedBreeder?.Name ?? string.Empty;
                    // Skipped for 0, the value saved when no bull was chosen.
                    if (lastInsemination.BullId > 0)
                    {
                        SelectedBull = Bulls.FirstOrDefault(b => b.AnimalIdAsInt.Equals(lastInsemination.BullId));
                        SelectedBullText = SelectedBull?.Name ?? string.Empty;
                    }
                }
                base.OnNavigatedTo(parameters);
            }
            catch (Exception e)
            {
                Logger.ReportError("View Models", e);
            }
        }

        public void Init()
        {
            Breeders = AnimalService.Breeders;
       
            ActionItems = new List<ButtonActionItem>
            {
                new InseminationButtonActionItem
                {
                    ActionName = AppResources.InseminationTypeBreed,
                    IsSelected = true,
                    Action = InseminationType.Breed
                },
                new InseminationButtonActionItem
                {
                    ActionName = AppResources.InseminationTypeReject,
                    Action = InseminationType.Reject
                },
                new InseminationButtonActionItem
                {
                    ActionName = AppResources.InseminationTypePostpone,
                    Action = InseminationType.Postpone
                },
                new InseminationButtonActionItem
                {
                    ActionName = AppResources.InseminationTypeNotForInsemination,
                    Action = InseminationType.NotForInsemination
                }
            };

            if (SystemAnimalType == AnimalType.Goat || SystemAnimalType == AnimalType.Sheep)
            {
                // Index 2 is the Postpone entry in the list above, so goats and sheep get three
                // choices.
                ActionItems.RemoveAt(2);
            }

            // Matches the Breed button marked as selected above.
            SelectedInseminationAction = InseminationType.Breed;
        }

        public ICommand SaveInseminationActionCommand { get; set; }

        public ICommand ItemTapCommand { get; set; }

        public ICommand SuggestionBreederCommand { get; set; }
        public ICommand SuggestionBullCommand { get; set; }

        public List<User> Breeders
        {
            get => _breeders;
            set => SetProperty(ref _breeders, value);
        }

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
        }

        public TimeSpan SelectedTime
        {
            get => _selectedTime;
            set => SetProperty(ref _selectedTime, value);
        }

        public List<Bull> Bulls
        {
            get => _bulls;
            set => SetProperty(ref _bulls, value);
        }

        public List<ButtonActionItem> ActionItems
        {
            get => _actionItems;
            set => SetProperty(ref _actionItems, value);
        }

        public InseminationType SelectedInseminationAction
        {
            get => _selectedInseminationAction;
            set => SetProperty(ref _selectedInseminationAction, value);
        }

        public User SelectedBreeder
        {
            get => _selectedBreeder;
            set => SetProperty(ref _selectedBreeder, value);
        }

        public Bull SelectedBull
        {
            get => _selectedBull;
            set => SetProperty(ref _selectedBull, value);
        }

        public string SelectedBullText
        {
            get => _selectedBullText;
            set => SetProperty(ref _selectedBullText, value);
        }

        public string SelectedBreederText
        {
            get => _selectedBreederText;
            set => SetProperty(ref _selectedBreederText, value);
        }
    }
}
