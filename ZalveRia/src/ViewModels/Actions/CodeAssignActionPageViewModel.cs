/*
 * Lets the user assign one or more codes to the current animal. On navigation the code list is
 * fetched from ActionService and shown in Codes. A list-view selection command keeps a running
 * count of selected codes, and IsValid is true only while that count is above zero. Save creates
 * one CodeAssignAction per selected code, stamped with the current date and time, and sends them
 * together through SaveActionAsync. Clear rebuilds Codes from the fetched list with every item
 * unselected.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Events;
using Prism.Navigation;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
    public class CodeAssignActionPageViewModel : ActionPageViewModel
    {
        ObservableCollection<SystemCodeModel> _codes;

        public ObservableCollection<SystemCodeModel> Codes
        {
            get => _codes;
            set => SetProperty(ref _codes, value);
        }

        /// <summary>
        /// The fetched list, kept so Clear can rebuild Codes from it.
        /// </summary>
        List<SystemCodeModel> _userCodes;

        /// <summary>
        /// Goes up by one for each selection event and down by one for each deselection event.
        /// </summary>
        int _selectedCodesCounter;

        public CodeAssignActionPageViewModel(INavigationService navigationService, 
            LoggingService loggerProvider,
            AppAnalyticsService analyticsService,
            AnimalService animalService, 
            NetworkService actionService, 
            ConnectivityService connectivityService, 
            DialogService dialogService, 
            IEventAggregator aggregator) : base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, aggregator)
        {
            // Marked busy before commands exist or any data is loaded.
            IsBusy = true;

            RegisterCommands();
        }

        void RegisterCommands()
        {
            SaveCodesAssignCommand = new Command(async () => await OnSaveCodesAssignCommand());
            ClearCommand = new Command(OnClearCommand);
            SelectionChangedCommand = new Command<SelectionChangedCommandContext>(OnSelectionChangedCommand);
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                // Save stays disabled until the user selects a code.
                IsValid = false;
                
                // Get Codes
                _userCodes = await ActionService.GetCodes();

                // Assign the codes to the observable collection
                Codes = new ObservableCollection<SystemCodeModel>(_userCodes);
            }
            catch (System.Exception e)
            {
                // A failed fetch is only logged; Codes keeps its previous value and stays unset on
                // a first visit.
                Logger.ReportError("View Models", $"OnNavigatedTo error {e}");
            }

            // The base navigation runs after the load attempt, whether or not it succeeded.
            base.OnNavigatedTo(parameters);
        }

        void OnSelectionChangedCommand(SelectionChangedCommandContext context)
        {
            // Non-null NewItems counts as a selection, and any other event counts as a
            // deselection. Only the first item is read, so one item per event is assumed. For
            // example, selecting two codes and then deselecting one leaves the counter at 1.
            if (context.NewItems != null)
            {
                if (context.NewItems[0] is SystemCodeModel model)
                {
                    model.IsSelected = true;

                    _selectedCodesCounter++;
                }
            }
            else
            {
                if (context.OldItems?[0] is SystemCodeModel model)
                {
                    model.IsSelected = false;

                    _selectedCodesCounter--;
                }
            }

            // Any selection event marks the page as changed, even when the item is not a
            // SystemCodeModel.
            IsChanged = true;

            // With the counter at 0, for example after one select and one deselect, saving is
            // disabled.
            IsValid = _selectedCodesCounter > 0;
        }

        /// <summary>
        /// Replaces every entry with a fresh copy that keeps Id, Name and Description but has
        /// IsSelected set to false.
        /// </summary>
        void OnClearCommand()
        {
            Codes.Clear();

            foreach (var usrCode in _userCodes)
            {
                var code = new SystemCodeModel
                {
                    IsSelected = false,
                    Description = usrCode.Description,
                    Id = usrCode.Id,
                    Name = usrCode.Name
                };

                Codes.Add(code);
            }
        }

        async Task OnSaveCodesAssignCommand()
        {
            // The counter guards against saving with nothing selected.
            if (_selectedCodesCounter <= 0)
                return;
            
            IsBusy = true;
            
            var baseActions = new List<BaseAction>();

            // The IsSelected flags on Codes decide which codes are saved, and each selected code
            // becomes its own action.
            foreach (var code in Codes)
            {
                if (code.IsSelected == false)
                    continue;

                // The timestamp is the moment of saving; this page offers no date or time picker.
                var codeAssignAction = new CodeAssignAction
                {
                    AnimalId = Action.Animal.AnimalIdAsInt,
                    FenvelioCodeId = code.Id,
                    CurrentDate = System.DateTime.Now.Date,
                    Time = System.DateTime.Now.TimeOfDay
                };

                baseActions.Add(codeAssignAction);
            }

            // Save
            await SaveActionAsync(baseActions);
        }

        public ICommand SaveCodesAssignCommand { get; set; }
        public ICommand ClearCommand { get; set; }
        public ICommand SelectionChangedCommand { get; set; }
    }
}
