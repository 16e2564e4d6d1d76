/*
 * Records a move of the current animal to a new group entered as text. NewGroup carries one
 * non-empty rule, and Validate also requires the text to parse as a whole number. Validate runs
 * once in the constructor and again through ValidateCommand. The save returns early unless IsValid
 * is true, then sends a single GroupChangeAction through SaveActionAsync, tracking any exception
 * and clearing IsBusy.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ZalveRia.Models.Actions;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using ZalveRia.Validations;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
    public class GroupChangeActionPageViewModel : ActionPageViewModel
    {
        /// <summary>
        /// Today's date without time, taken at construction.
        /// </summary>
        DateTime _selectedDate = DateTime.Now.Date;

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
        }

        TimeSpan _selectedTime = DateTime.Now.TimeOfDay;

        public TimeSpan SelectedTime
        {
            get => _selectedTime;
            set => SetProperty(ref _selectedTime, value);
        }

        /// <summary>
        /// Held as text from the input field and parsed to an int when validating and saving.
        /// </summary>
        ValidatableObject<string> _newGroup;

        public ValidatableObject<string> NewGroup 
        {
            get => _newGroup;
            set => SetProperty(ref _newGroup, value);
        }

        public ICommand SaveGroupChangeActionCommand { get; set; }

        public GroupChangeActionPageViewModel(INavigationService navigationService, 
            LoggingService loggerProvider, 
            AppAnalyticsService analyticsService, 
            AnimalService animalService, 
            NetworkService actionService, 
            ConnectivityService connectivityService, 
            DialogService dialogService, 
            IEventAggregator aggregator) : base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, aggregator)
        {
            // Assigned to the field directly because the rules must be added to this instance
            // before the first validation.
            _newGroup = new ValidatableObject<string>();

            RegisterCommands();

            AddValidations();

            // Runs on the empty value, so IsValid starts as false.
            Validate();
        }

        void RegisterCommands()
        {
            SaveGroupChangeActionCommand = new Command(async () => await OnSaveGroupChangeActionCommand());
            ValidateCommand = new Command(Validate);
        }

        /// <summary>
        /// The text must pass the rules and also parse as an int. For example "12" is valid, while
        /// "", "1.5" and "abc" are not.
        /// </summary>
        void Validate()
        {
            // Validate properties
            IsValid = _newGroup.Validate() && int.TryParse(NewGroup.Value, out _);
        }

        async System.Threading.Tasks.Task OnSaveGroupChangeActionCommand()
        {
            try
            {
                // The parse fallback to 0 below is not reached in practice, because IsValid
                // already requires the value to parse.
                if (!IsValid)
                    return;
                
                IsBusy = true;

                var groupChangeAction = new GroupChangeAction
                {
                    AnimalId = Action.Animal.AnimalIdAsInt,
                    CurrentDate = SelectedDate.Date,
                    Time = SelectedTime,
                    NewGroup = int.TryParse(NewGroup.Value, out var convertedGroup) ? convertedGroup : 0
                };

                await SaveActionAsync(new List<BaseAction> {groupChangeAction});
            }
            catch (Exception e)
            {
	            // Clears the busy flag and tracks the error; it is not rethrown.
	            IsBusy = false;

	            AnalyticsService?.TrackError(new AppAnalyticsError(e));
            }
        }

        void AddValidations()
        {
            // The only rule is non-empty; Validate also needs a whole number before saving.
            _newGroup.Validations.Add(new IsNotNullOrEmptyRule<string>{ ValidationMessage = "New group should not be empty" });
        }
    }
}
