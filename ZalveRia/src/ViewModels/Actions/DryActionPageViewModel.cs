/*
 * Records a dry-off for one animal. The page binds the date, time, optional new group and
 * tag-removal flag, and the save command packs them into one DryAction. That action is handed to
 * the inherited SaveActionAsync, which receives it as a one-item batch. If building or saving the
 * action throws, the busy flag is cleared and the error is sent to analytics.
 */
using System;
using System.Windows.Input;
using ZalveRia.Models.Actions;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
    /// <summary>
    /// View model for drying off an animal, with an optional new group and tag removal.
    /// </summary>
    public class DryActionPageViewModel : ActionPageViewModel
    {
        /// <summary>
        /// Date and time default to the moment the view model is built, not when the page is shown
        /// or the action is saved, so a page left open keeps the older values until the user
        /// changes them.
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

        int? _newGroup;

        public int? NewGroup
        {
            get => _newGroup;
            set => SetProperty(ref _newGroup, value);
        }

        /// <summary>
        /// False unless the user sets it; copied as is into the action's RemoveTag flag.
        /// </summary>
        bool _removeTag;

        public bool RemoveTag
        {
            get => _removeTag;
            set => SetProperty(ref _removeTag, value);
        }

        public ICommand SaveDryActionCommand { get; set; }

        public DryActionPageViewModel(INavigationService navigationService, 
            LoggingService loggerProvider, 
            AppAnalyticsService analyticsService, 
            AnimalService animalService, 
            NetworkService actionService, 
            ConnectivityService connectivityService, 
            DialogService dialogService, 
            IEventAggregator aggregator) : base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, aggregator)
        {
            // Only the save command is created; this page has no validation step before saving.
            RegisterCommands();
        }

        void RegisterCommands()
        {
            SaveDryActionCommand = new Command(async () => await OnSaveDryActionCommand());
        }

        /// <summary>
        /// Sets busy before building the action and clears it here only on failure. Action.Animal
        /// must be set by the time of saving; if it is not, the exception lands in the inner catch.
        /// </summary>
        async System.Threading.Tasks.Task OnSaveDryActionCommand()
        {
            try
            {
                try
                {
                    IsBusy = true;

                    // A missing new group is sent as 0.
                    var dryAction = new DryAction
                    {
                        AnimalId = Action.Animal.AnimalIdAsInt,
                        CurrentDate = SelectedDate.Date,
                        Time = SelectedTime,
                        NewGroup = NewGroup ?? 0,
                        RemoveTag = RemoveTag
                    };

                    // Wrapped in a one-item list because the shared save takes a batch of actions.
                    await SaveActionAsync(new System.Collections.Generic.List<BaseAction> {dryAction});
                }
                catch (Exception e)
                {
                    // Clearing busy on failure lets the user retry; the error goes to analytics
                    // and is not shown on screen.
                    IsBusy = false;

                    AnalyticsService?.TrackError(new AppAnalyticsError(e));
                }
            }
            catch (Exception e)
            {
                IsBusy = false;

                AnalyticsService?.TrackError(new AppAnalyticsError(e));
            }
        }
    }
}
