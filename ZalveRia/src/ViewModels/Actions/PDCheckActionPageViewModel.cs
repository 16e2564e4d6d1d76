/*
 * Drives the pregnancy-diagnosis page: the user picks PD+, PD- or unclear, a check date and time,
 * and an optional vet; for PD+ they also give a number of days pregnant, from which the
 * insemination date is derived. OnNavigatedTo reads an optional daysAfterInsemination count
 * (default 40), marks the model initialized and calls UpdateDates, which sets both
 * InseminationDate and DaysPregnant. Later date picks rerun UpdateDates, while a typed
 * DaysPregnant value recomputes InseminationDate through a property-changed handler. Saving builds
 * a PdPlusAction only when PD+ is valid and has a date, builds a PdCheckAction for the other two
 * statuses, and passes the action to SaveActionAsync.
 */
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using ZalveRia.Validations;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
    public class PDCheckActionPageViewModel : ActionPageViewModel
    {
        /// <summary>
        /// Default gap between insemination and check, used when no count is passed in and as the
        /// fallback when a derived insemination date would fall after the check date.
        /// </summary>
        public const int EstimatedNumOfDaysSinceInsem = 40;

        /// <summary>
        /// Null when DaysPregnant is empty or not a number; a PD+ save is skipped while it is null.
        /// </summary>
        private DateTime? _inseminationDate;

        private ValidatableObject<string> _daysPregnant;

        private List<ButtonActionItem> _actionItems;

        private PDStatus _selectedPdStatus;

        private DateTime _selectedDate = DateTime.Now.Date;

        private TimeSpan _selectedTime = DateTime.Now.TimeOfDay;

        private User _selectedVet;

        private List<User> _vets;

        /// <summary>
        /// Days since insemination counted from today, set once per navigation; _initialized keeps
        /// UpdateDates idle until that value exists.
        /// </summary>
        private int _daysAfterInsemination;
        private bool _initialized;

        public PDCheckActionPageViewModel(INavigationService navigationService, LoggingService loggerProvider,AppAnalyticsService analyticsService,
            AnimalService animalService, NetworkService actionService, ConnectivityService connectivityService, 
            DialogService dialogService, IEventAggregator aggregator)

            : base(navigationService, loggerProvider, analyticsService, animalService, actionService,connectivityService, dialogService, aggregator)
        {
            IsBusy = true;
            _daysPregnant = new ValidatableObject<string>();
            // The handler is attached to the instance created on the line above.
            DaysPregnant.PropertyChanged += DaysPregnant_PropertyChanged;
            RegisterCommands();
            AddValidations();
        }

        /// <summary>
        /// Example: a check date on the 20th and the text "15" give an insemination date on the
        /// 5th. Zero or a negative number leaves the date unchanged, and text that fails to parse,
        /// such as letters or an overflowing number, clears it.
        /// </summary>
        private void DaysPregnant_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(DaysPregnant.Value)))
            {
                if(!string.IsNullOrEmpty(DaysPregnant.Value))
                {
                    try
                    {
                        int dayPregnant = int.Parse(DaysPregnant.Value);
                        if(dayPregnant>0)
                       InseminationDate = SelectedDate.AddDays(-dayPregnant);
                    }
                    catch (Exception )
                    {
                        InseminationDate = null;
                    }
                }
                else
                {
                    InseminationDate = null;
                }
            }
        }

        private void AddValidations()
        {
            // The only rule is non-emptiness; whether the text is numeric is handled by the parse
            // in the handler.
            _daysPregnant.Validations.Add(new IsNotNullOrEmptyRule<string>
            {
                ValidationMessage = "Days Pregnant should not be empty"
            });
        }

        private void RegisterCommands()
        {
            SavePDCheckActionCommand = new Command(async () => await OnSavePDCheckActionCommand());
            ValidateCommand = new Command(CheckValidation);
            ItemTapCommand = new Command<ItemTapCommandContext>(OnItemTapCommand);
            DateSelectedCommand = new Command(OnDateSelected);
        }

        private void OnDateSelected()
        {
            UpdateDates();
        }

        /// <summary>
        /// Stores the result in IsValid, which a PD+ save requires.
        /// </summary>
        private void CheckValidation()
        {
            IsValid = _daysPregnant.Validate();
        }

        private void OnItemTapCommand(ItemTapCommandContext context)
        {
            foreach (var buttonAction in ActionItems)
            {
                buttonAction.IsSelected = false;
            }

            if (context.Item is PdButtonActionItem buttonActionItem)
            {
                buttonActionItem.IsSelected = true;
                SelectedPdStatus = buttonActionItem.Status;
            }
        }

        private async Task OnSavePDCheckActionCommand()
        {
            try
            {
                IsBusy = true;

                PdCheckAction action = null;

                // The vet id is 0 when no vet is chosen.
                var vetId = SelectedVet?.Id ?? 0;

                switch(SelectedPdStatus)
                {
                    case PDStatus.PDPlus:

                        // Leaving the switch with a null action means nothing is saved and no
                        // message is shown.
                        if (!IsValid) break;
                        if (InseminationDate == null) break;

                        // DaysPregnant falls back to 0 if the text does not parse, although
                        // InseminationDate being set implies a positive number was parsed.
                        action = new PdPlusAction
                        {
                            AnimalId = Action.Animal.AnimalIdAsInt,
                            CurrentDate=SelectedDate.Date,
                            Time = SelectedTime,
                            InseminationDate =InseminationDate.Value,
                            DaysPregnant = int.TryParse(DaysPregnant.Value, out int intVal) ? intVal : 0,
                            ResponsiblePersonId= vetId
                        };
                        break;
                    case PDStatus.PDMinus:
                    // PD- and unclear save the same action type without insemination data; only
                    // the status passed to SaveActionAsync tells them apart.
                    case PDStatus.UnclearPD:

                        action = new PdCheckAction
                        {
                            AnimalId = Action.Animal.AnimalIdAsInt,
                            CurrentDate=SelectedDate.Date,
                            Time=SelectedTime,
                            ResponsiblePersonId=vetId
                        };
                        break;

                }
                       
                if(action!=null)      
                await SaveActionAsync(new List<BaseAction> { action },SelectedPdStatus);
               
            }
            catch (Exception e)
            {
                var appError = new AppAnalyticsError(e);
                 
                AnalyticsService?.TrackError(appError);
 
            }

            // The busy flag is cleared on every path, including a skipped save and a failure.
            IsBusy = false;
        }

        private void UpdateDates()
        {
            if (!_initialized)
            {
                return;
            }

            // Writing DaysPregnant and InseminationDate below is not a user edit, so the earlier
            // IsChanged value is restored at the end.
            var ischanged = IsChanged;

            if (_daysAfterInsemination == EstimatedNumOfDaysSinceInsem)
            {

                // Here the 40 days are measured from the check date, whatever its distance from
                // today; the DaysPregnant write fires the handler, which computes the same date.
                InseminationDate = SelectedDate.AddDays(-EstimatedNumOfDaysSinceInsem);
                DaysPregnant.Value = EstimatedNumOfDaysSinceInsem.ToString();
            }
            else
            {
                // daysSinceCheckDate is how many whole days the check date lies before today. Here
                // _daysAfterInsemination is counted from today, so moving the check date back
                // shortens the gap.
                var daysSinceCheckDate = (DateTime.Now - SelectedDate).Days;

                // Example: 60 days since insemination and a check date 5 days ago give
                // daysSinceCheckDate 5, an insemination date 55 days before the check (today minus
                // 60), and DaysPregnant 55. SelectedDate is midnight and Now carries the time, so
                // a check date of today gives 0.
                InseminationDate = SelectedDate.AddDays(-(_daysAfterInsemination - daysSinceCheckDate));

                // If the check date falls before the derived insemination date (daysSinceCheckDate greater than
                // the days since insemination), the values reset to the default 40.
                if ((SelectedDate - InseminationDate)?.Days < 0)
                {
                    DaysPregnant.Value = EstimatedNumOfDaysSinceInsem.ToString();

                    InseminationDate = SelectedDate.AddDays(-EstimatedNumOfDaysSinceInsem);
                }
                else
                {
                    // This write fires the handler, which recomputes InseminationDate from the
                    // same count, so both values agree.
                    DaysPregnant.Value = ((SelectedDate - InseminationDate)?.Days).ToString();

                }
            }

            // Copies the current IsValid flag of DaysPregnant into the page's IsValid, which the
            // PD+ save checks.
            IsValid = _daysPregnant.IsValid;

            IsChanged = ischanged;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            var estimatedDays = EstimatedNumOfDaysSinceInsem;

            // A missing key or a null value keeps the default of 40.
            if (parameters.ContainsKey("daysAfterInsemination"))
            {
                var days = parameters.GetValue<int?>("daysAfterInsemination");
                if (days != null)
                {
                    estimatedDays = (int) days;
                }
            }

            _daysAfterInsemination = estimatedDays;

            // Must be set before UpdateDates, which returns at once otherwise.
            _initialized = true;

            Vets = AnimalService.Vets;

            UpdateDates();

            ActionItems = new List<ButtonActionItem>
            {
                new PdButtonActionItem
                {
                    ActionName = AppResources.PDPlus,
                    IsSelected = true,
                    Status = PDStatus.PDPlus
                },
                new PdButtonActionItem
                {
                    ActionName = AppResources.PDMinus,
                    Status = PDStatus.PDMinus
                },
                new PdButtonActionItem
                {
                    ActionName = AppResources.UnclearPD,
                    Status = PDStatus.UnclearPD
                }
            };

            base.OnNavigatedTo(parameters);
        }

        public ICommand SavePDCheckActionCommand { get; set; }

        public ICommand ItemTapCommand { get; set; }

        public ICommand DateSelectedCommand { get; set; }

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

        public PDStatus SelectedPdStatus
        {
            get => _selectedPdStatus;
            set
            {
                if (_selectedPdStatus != value)
                {
                    SetProperty(ref _selectedPdStatus, value);
                }

            }
        }

        public List<ButtonActionItem> ActionItems
        {
            get => _actionItems;
            set => SetProperty(ref _actionItems, value);
        }

        public User SelectedVet
        {
            get => _selectedVet;
            set => SetProperty(ref _selectedVet, value);
        }

        public List<User> Vets
        {
            get => _vets;
            set => SetProperty(ref _vets, value);
        }

        public DateTime? InseminationDate
        {
            get => _inseminationDate;
            set => SetProperty(ref _inseminationDate, value);

        }

        public ValidatableObject<string> DaysPregnant
        {
            get => _daysPregnant;
            set => SetProperty(ref _daysPregnant, value);

        }
    }
}
