/*
 * Base view model for pages that record an action on an animal. It saves a batch of actions
 * through the network service, shows a success or error state, and after a fixed delay either goes
 * back two pages with a reload flag or clears the error state. It tracks unsaved edits by
 * listening to its own property changes from the time the page is navigated to, and publishes each
 * change of that flag through the event aggregator. The close command asks before leaving while
 * edits are unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalveRia.Events;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
    public class ActionPageViewModel : ViewModelBase, System.ComponentModel.IChangeTracking
    {
        private readonly IEventAggregator _aggregator;
        private readonly DialogService _dialogService;
        protected readonly NetworkService ActionService;
        protected readonly AnimalService AnimalService;
        
        private ActionType _selectedAction;
        private AnimalAction _action;
        private AnimalType _systemAnimalType;
        private bool _isSuccess;
        private bool _hasError;
        /// <summary>
        /// Set once the save result has been handled, by a user tap or by the timer. It makes a
        /// pending timer only clear the dirty flag, and stops a second success from navigating
        /// again.
        /// </summary>
        private bool _continued;

        /// <summary>
        /// Results of the current SaveActionAsync call, with one entry for each action whose save
        /// returned without throwing.
        /// </summary>
        private readonly List<bool> _saveActionsResults;
        private bool _isChanged;
        private bool _isValid = true;
        /// <summary>
        /// Delay before the save result is handled automatically if the user has not tapped a
        /// result command.
        /// </summary>
        private readonly TimeSpan _waitForUser = TimeSpan.FromMilliseconds(4000);

        #region Constructor

        public ActionPageViewModel(INavigationService navigationService,
            LoggingService loggerProvider,
            AppAnalyticsService analyticsService,
            AnimalService animalService,
            NetworkService actionService,
            ConnectivityService connectivityService,
            DialogService dialogService,
            IEventAggregator aggregator) :
            base(navigationService, loggerProvider, analyticsService, connectivityService)
        {
            AnimalService = animalService;
            ActionService = actionService;
            _dialogService = dialogService;
            _aggregator = aggregator;

            _saveActionsResults = new List<bool>();

            RegisterCommands();
            // Set before PropertyChanged is subscribed in OnNavigatedTo, so this assignment does
            // not mark the page as changed.
            SystemAnimalType = AnimalService.Settings.SystemAnimalType;
            //Enabled save commands
            IsValid = true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clearing IsChanged goes through its setter, which publishes UnsavedDataEvent(false) only
        /// if the flag was true.
        /// </summary>
        public void AcceptChanges()
        {
            IsChanged = false;
        }

        #endregion

        #region Commands
        
        private void RegisterCommands()
        {
            CloseActionCommand = new Command(OnCloseActionCommandAsync);
            SuccessActionSaveCommand = new Command(OnSuccessActionSaveCommand);
            FailureActionSaveCommand = new Command(OnFailureActionSaveCommand);
     
        }

        /// <summary>
        /// Async void because Command takes a parameterless delegate. Exceptions cannot reach the
        /// caller, so they are caught and logged here.
        /// </summary>
        protected virtual async void OnCloseActionCommandAsync()
        {
            try
            {
                // When the dialog returns false the page stays open and navigation is skipped.
                if (IsChanged)
                {
                    //there is unsaved data
                    if (!await _dialogService.DisplayUnsavedChangesDialogAsync())
                        return;
                }
                await NavigationService.GoBackAsync();
            }
            catch (Exception e)
            {
                Logger.ReportError("View Models", $"ReloadAnimals failed: {e}");
            }
        }

        /// <summary>
        /// The _continued guard lets the success path run at most once per save, whether a tap or
        /// the timer reaches it first.
        /// </summary>
        private void OnSuccessActionSaveCommand()
        {
            if (_continued)
            {
                return;
            }

            _continued = true;
            // Clearing the flag before leaving publishes that no unsaved data remains.
            AcceptChanges();
            // Prism relative navigation two levels back, passing LoadData = true to the target
            // page.
            NavigationService.NavigateAsync("../../", new System.ValueTuple<string, object>("LoadData", true));
        }

        private void OnFailureActionSaveCommand()
        {
            // Has no guard. Setting _continued makes a still-pending timer only accept changes,
            // and clearing both flags hides the result so the user stays on the page.
            _continued = true;
            HasError = false;
            IsSuccess = false;
        }

        #endregion

        #region Override Methods

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            // Leaving the page always resets the dirty flag and publishes false if it was set.
            AcceptChanges();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            IsBusy = false;
            // Reset before subscribing, so this reset is not itself recorded as a change.
            AcceptChanges();

            //Prevent change tracker from get tracking unchanged data
            PropertyChanged += OnPropertyChanged;
            base.OnNavigatedTo(parameters);
        }
        
        #endregion

        #region Protected Methods

        /// <summary>
        /// Saves each action in order; one failure does not stop the rest. The page counts as a
        /// success if any save of this call succeeded. An empty or null list does nothing and
        /// starts no timer.
        /// </summary>
        public async Task SaveActionAsync(List<BaseAction> actions, object additionalInfo = null)
        {
            //to avoid tap on close
            _continued = false;
            // Drops results of an earlier call so the success decision reflects only this batch.
            _saveActionsResults.Clear();

            if (actions != null && actions.Count > 0)
            {
                foreach (var baseEvent in actions)
                {
                    try
                    {
                        var isSuccess = false;
                        var eventType = "BaseAction";
                        // An action that matches no case keeps isSuccess false and eventType
                        // "BaseAction", so it counts as a failure.
                        switch (baseEvent)
                        {
                            case BcsAction bcsAction:
                                isSuccess = await ActionService.SaveBcsAction(bcsAction);
                                eventType = "BcsAction";
                                break;

                            case CalvingAction calvingAction:
                                isSuccess = await ActionService.SaveCalvingAction(calvingAction);
                                eventType = "CalvingAction";
                                // Calving, dry and group change actions update the active animal
                                // only after their save returned true.
                                if (isSuccess)
                                {
                                    AnimalService.UpdateActiveAnimal(calvingAction);
                                }
                                break;
                            case CodeAssignAction codeAssignAction:
                                isSuccess = await ActionService.SaveCodeAssignAction(codeAssignAction);
                                eventType = "CodeAssignAction";
                                break;
                            case DryAction dryAction:
                                isSuccess = await ActionService.SaveDryAction(dryAction);
                                eventType = "DryAction";
                                if (isSuccess)
                                {
                                    AnimalService.UpdateActiveAnimal(dryAction);
                                }
                                break;
                            case GroupChangeAction groupChangeAction:
                                isSuccess = await ActionService.SaveChangeGroupAction(groupChangeAction);
                                eventType = "GroupChangeAction";
                                if (isSuccess)
                                {
                                    AnimalService.UpdateActiveAnimal(groupChangeAction);
                                }
                                break;
                            case BreedingAction breedingAction:
                                isSuccess = 
                                    await ActionService.SaveBreedingAction(breedingAction, (InseminationType)additionalInfo);
                                eventType = "BreedingAction";
                                break;
                            case PdCheckAction pdCheckAction:
                                isSuccess = await ActionService.SavePdCheckAction(pdCheckAction, (PDStatus)additionalInfo);
                                eventType = "PDCheckAction";
                                break;
                            case SortCodeRequest sortCodeRequest:
                                isSuccess = await ActionService.SaveSortCodeAction(sortCodeRequest);
                                eventType = "SortAction";
                                break;
                            case TagAssignmentAction tagAssignmentAction:
                                isSuccess = await ActionService.SaveTagAssignAction(tagAssignmentAction);
                                eventType = "TagAssignAction";
                                break;
                            case VetAction vetAction:
                                isSuccess = await ActionService.SaveVetAction(vetAction);
                                eventType = "VetAction";
                                break;
                        }

                        // Recorded only for saves that returned, whether true or false.
                        _saveActionsResults.Add(isSuccess);
                        var properties = new AppAnalyticsEvent(eventType, isSuccess ? "Success" : "Failure");
                        properties.Properties.BaseAction = baseEvent.GetType().Name;
                        // Analytics receives type names only, with "None" when no additional info
                        // was passed.
                        properties.Properties.AdditionalInfo = additionalInfo?.GetType().Name ?? "None";
                        AnalyticsService?.TrackEvent(properties);

                    }
                    catch (Exception e)
                    {
                        // A thrown save adds no result entry. The error state set here is
                        // overridden after the loop if another action in the batch succeeded.
                        IsBusy = false;
                        HasError = true;
                        IsSuccess = false;
                        var properties = new AppAnalyticsError(e);
                        properties.Properties.BaseAction = baseEvent.GetType().Name;
                        properties.Properties.AdditionalInfo = additionalInfo?.GetType().Name ?? "None";
                        AnalyticsService?.TrackError(properties);
                    }
                }

                // Example: three actions that return false, return true and throw give results
                // [false, true], so the page shows success.
                if (_saveActionsResults.Any(x => x))
                {
                    IsSuccess = true;
                    HasError = false;
                }
                else
                {
                    IsSuccess = false;
                    HasError = true;
                    // IsBusy is cleared only on failure. On success it stays set while the page
                    // navigates away.
                    IsBusy = false;
                }

                // Fires once after 4 s, because every branch returns false, which keeps the timer
                // from repeating.
                Device.StartTimer(_waitForUser, () =>
                {
                    // The user already acted, so only the dirty flag is cleared. IsSuccess and
                    // HasError changes during the save had set it.
                    if (_continued)
                    {
                        AcceptChanges();
                        return false;
                    }
                    // No tap yet, so the result is handled as if the matching command had been
                    // tapped.
                    if (IsSuccess)
                    {
                        OnSuccessActionSaveCommand();
                    }
                    else
                    {
                        OnFailureActionSaveCommand();
                    }

                    return false;
                });
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Any property change except IsChanged marks the page dirty. Excluding IsChanged matters:
        /// otherwise AcceptChanges setting it to false would raise PropertyChanged and set it back
        /// to true.
        /// </summary>
        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!e.PropertyName.Equals(nameof(IsChanged)))
            {
                IsChanged = true;
            }
        }
        #endregion

        #region Properties

        public AnimalAction Action
        {
            get => _action;
            set
            {
                // Storing the action also selects its action type, which raises a second property
                // change.
                SetProperty(ref _action, value);
                //select action
                SelectedAction = Action.ActionInfo.Action;
            }
        }

        public bool IsChanged
        {
            get => _isChanged;
            internal set
            {
                // The event is published before the stored value changes, and only when the value
                // really differs.
                if (value != _isChanged)
                {
                    SendChangedEvent(value);
                }
                SetProperty(ref _isChanged, value);
            }
        }

        private void SendChangedEvent(bool value)
        {
            _aggregator.GetEvent<UnsavedDataEvent>().Publish(value);
        }

        public ActionType SelectedAction
        {
            get => _selectedAction;
            set => SetProperty(ref _selectedAction, value);
        }

        public AnimalType SystemAnimalType
        {
            get => _systemAnimalType;
            set => SetProperty(ref _systemAnimalType, value);
        }

        public bool IsSuccess
        {
            get => _isSuccess;
            set => SetProperty(ref _isSuccess, value);
        }

        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        public bool IsValid
        {
            get => _isValid;
            set => SetProperty(ref _isValid, value);
        }

        #endregion

        #region Commands

        public System.Windows.Input.ICommand CloseActionCommand { get; set; }
        public System.Windows.Input.ICommand SuccessActionSaveCommand { get; set; }
        public System.Windows.Input.ICommand FailureActionSaveCommand { get; set; }
        public System.Windows.Input.ICommand ValidateCommand { get; set; }
        #endregion
    }
}
