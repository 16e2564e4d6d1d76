/*
 * Backs the animal card page: it loads one animal's details, decides which actions the animal may
 * receive, and sends taps on the action menu to the matching action page. On navigation with a
 * "LoadData" parameter, it publishes AnimalPageOpened with the current Animal and fetches
 * AnimalInfo through AnimalService. A result is wrapped in AnimalInfoModel, and the favorite flag
 * and an analytics event follow from it. A null result or an exception leads to dialogs that go
 * back or retry. Animal is read but never assigned in this class, so it must already hold a value
 * when data loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRia.Enums;
using ZalveRia.Events;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Microsoft.CSharp.RuntimeBinder;
using Evnotor.Mobile.CoreStandard.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using Prism.Events;
using Prism.Navigation;

namespace ZalveRia.ViewModels
{
   internal class AnimalPageViewModel : ViewModelBase
   {
      private Animal _animal;
      private Models.Animal.AnimalInfo _animalInfo;
      private AnimalInfoModel _animalInfoModel;
      private readonly DialogService _dialogService;
      private readonly AnimalService _animalService;
      private readonly LocalService _localService;
      private readonly IEventAggregator _aggregator;
      private bool _isFavorite;
      private AnimalType _systemAnimalType;
      private bool _showEventsMenu;
      private string _loadingAnimalText;
      private ActionMenuItem _selectedActionMenuItem;

      /// <summary>
      /// Nine default menu entries; a BCS entry is appended later, only when the system animal type
      /// is Cow, so the list's length depends on settings read at load time.
      /// </summary>
      private ObservableCollection<ActionMenuItem> _actions = new ObservableCollection<ActionMenuItem>(new List<ActionMenuItem>
            {
                  new ActionMenuItem() {Action = ActionType.Sort,Name = AppResources.ActionMenuSort},
                  new ActionMenuItem() {Action = ActionType.Insemination,Name = AppResources.ActionMenuInsemination},
                  new ActionMenuItem() {Action = ActionType.VetEvent,Name = AppResources.ActionMenuVetEvent},
                  new ActionMenuItem() {Action = ActionType.PdCheck,Name = AppResources.ActionMenuPdCheck},
                  new ActionMenuItem() {Action = ActionType.Calving,Name = AppResources.ActionMenuCalving},
                  new ActionMenuItem() {Action = ActionType.GroupChange,Name = AppResources.ActionMenuGroupChange},
                  new ActionMenuItem() {Action = ActionType.TagAssign,Name = AppResources.ActionMenuTagAssign},
                  new ActionMenuItem() {Action = ActionType.CodeAssign,Name = AppResources.ActionMenuCodeAssign},
                  new ActionMenuItem() {Action = ActionType.Dry,Name = AppResources.ActionMenuDry}
            });

      /// <summary>
      /// Init runs inside the constructor, so commands exist and IsBusy is true before any
      /// navigation callback reaches this view model.
      /// </summary>
      public AnimalPageViewModel(INavigationService navigationService, LoggingService loggingService, AppAnalyticsService analyticsService, DialogService dialogService,
         AnimalService animalService, LocalService localService, ConnectivityService connectivityService, IEventAggregator aggregator) : base(navigationService, loggingService, analyticsService,
         connectivityService)
      {
         _dialogService = dialogService;
         _animalService = animalService;
         _localService = localService;
         _aggregator = aggregator;
         Init();
      }

      /// <summary>
      /// IsBusy is cleared only after a successful load in RetrieveAnimalInfo; the not-found and
      /// error paths leave it true.
      /// </summary>
      public void Init()
      {
         IsBusy = true;
         ShowEventsMenu = false;
         RegisterCommands();
         SystemAnimalType = _animalService.Settings.SystemAnimalType;
      }


      /// <summary>
      /// Commands are created once here; the bound properties have public setters, so replacing
      /// them from outside would bypass these handlers.
      /// </summary>
      private void RegisterCommands()
      {
         ItemTapCommand = new Command(OnEventTap);
         ShowEventMenuCommand = new Command(OnShowEventMenuTap);
         CloseActionsMenuCommand = new Command(OnCloseActionsMenuCommand);
         AddToMyListCommand = new Command(OnAddToMyListCommand);
      }

      public Animal Animal
      {
         get => _animal;
         set => SetProperty(ref _animal, value);
      }

      public Models.Animal.AnimalInfo AnimalInfo
      {
         get => _animalInfo;
         set => SetProperty(ref _animalInfo, value);
      }

      public AnimalInfoModel AnimalInfoModel
      {
         get => _animalInfoModel;
         set => SetProperty(ref _animalInfoModel, value);
      }

      public ObservableCollection<ActionMenuItem> Actions
      {
         get => _actions;
         set => SetProperty(ref _actions, value);
      }

      public ActionMenuItem SelectedActionMenuItem
      {
         get => _selectedActionMenuItem;
         set => SetProperty(ref _selectedActionMenuItem, value);
      }

      public bool IsFavorite
      {
         get => _isFavorite;
         set => SetProperty(ref _isFavorite, value);
      }

      public bool ShowEventsMenu
      {
         get => _showEventsMenu;
         set => SetProperty(ref _showEventsMenu, value);
      }

      public AnimalType SystemAnimalType
      {
         get => _systemAnimalType;
         set => SetProperty(ref _systemAnimalType, value);
      }

      public string LoadingAnimalText
      {
         get => _loadingAnimalText;
         set => SetProperty(ref _loadingAnimalText, value);
      }

      public ICommand ItemTapCommand { get; set; }
      public ICommand ShowEventMenuCommand { get; set; }
      public ICommand CloseActionsMenuCommand { get; set; }
      public ICommand AddToMyListCommand { get; set; }

      /// <summary>
      /// Maps each action to the animal statuses that allow it. IsActionEnabled indexes this with
      /// the dictionary indexer, so every action placed in Actions, BCS included, needs a key here
      /// or a KeyNotFoundException follows. Example: Dry is allowed only for Milk, and Calving is
      /// allowed for every listed status except Milk.
      /// </summary>
      private static readonly Dictionary<ActionType, List<FenvelioAnimalStatus>> _actionsByAnimalStatus = new Dictionary<ActionType, List<FenvelioAnimalStatus>>
         {
            {ActionType.VetEvent,new List<FenvelioAnimalStatus> {FenvelioAnimalStatus.Dry,FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
            {ActionType.Insemination,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
            {ActionType.PdCheck,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
            {ActionType.Dry,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Milk}},
            {ActionType.Calving,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Dry}},
            {ActionType.CodeAssign,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Dry,FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
            {ActionType.Sort,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Dry,FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
            {ActionType.GroupChange,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Dry,FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
            {ActionType.TagAssign,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Dry,FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
            {ActionType.BCS,new List<FenvelioAnimalStatus>() {FenvelioAnimalStatus.Dry,FenvelioAnimalStatus.Heifer,FenvelioAnimalStatus.HeiferLessThan150Days,FenvelioAnimalStatus.HeiferNotInsemination,FenvelioAnimalStatus.Milk}},
         };


      /// <summary>
      /// This is async void, so the try/catch is the only place its exceptions are seen; they are
      /// logged, not rethrown. LoadingAnimalText is built before loading, e.g. AnimalId "123" in
      /// group 4 gives "123(4)", and a null Animal gives "()".
      /// </summary>
      public override async void OnNavigatedTo(INavigationParameters parameters)
      {
         try
         {
            base.OnNavigatedTo(parameters);
            LoadingAnimalText = $"{Animal?.AnimalId}({Animal?.GroupNumber})";
            // Data is fetched only when the navigation parameters contain "LoadData"; without it
            // the page keeps its current state.
            if (parameters.ContainsKey("LoadData"))
            {
               _aggregator.GetEvent<AnimalPageOpened>().Publish(Animal);
               await RetrieveAnimalInfo();
            }
         }
         catch (Exception e)
         {
            Logger.ReportError(LogCategory, e);
         }
      }

      /// <summary>
      /// A null result means the animal was not found: a message is shown and the page goes back.
      /// Any exception thrown by the fetch or the steps after it goes to the retry dialog, with the
      /// HTTP status taken from the exception.
      /// </summary>
      private async Task RetrieveAnimalInfo()
      {
         try
         {
            AnimalInfo = await _animalService.GetAnimal(Animal);
            Logger?.ReportVerbose(LogCategory, $"Results from call to GetAnimalInfo: {AnimalInfo}");
            if (AnimalInfo == null)
            {
               await DisplayAnimalNotFoundErrorMessage(Animal);
            }
            else
            {
               // The model gets the system animal type straight from settings, not from the
               // SystemAnimalType property cached in Init.
               AnimalInfoModel = new AnimalInfoModel(AnimalInfo, _animalService.Settings.SystemAnimalType);
               // Must run after AnimalInfo is set and before IsBusy is cleared, so menu items show
               // their enabled state once the page stops loading.
               InitEventsList();
               IsFavorite = _localService.IsInMyList(Animal.AnimalIdAsInt);
               IsBusy = false;
               var analyticsEvent = new AppAnalyticsEvent("AnimalCard", "Success");
               analyticsEvent.Properties.AnimalStatus = Animal.AnimalStatus.ToString();
               analyticsEvent.Properties.AnimalType = SystemAnimalType.ToString();
               // Null-conditional access leaves each widget property null when the model lacks
               // that section, so analytics can tell a missing widget apart from a hidden one.
               analyticsEvent.Properties.WidgetCalving = AnimalInfoModel.Calving?.ShowCalving.ToString();
               analyticsEvent.Properties.WidgetFertility = AnimalInfoModel.Fertility?.ShowFertility.ToString();
               analyticsEvent.Properties.WidgetSuspectedIllness = AnimalInfoModel.SuspectedIllness?.Illnesses.Any().ToString();
               AnalyticsService?.TrackEvent(analyticsEvent);
            }
         }
         catch (Exception e)
         {
            DisplayAnimalRetrievalErrorMessage(e.GetHttpStatusCode());
         }
      }

      /// <summary>
      /// Without connectivity, the connection error replaces the not-found text. Both branches end
      /// in GoBackAsync, so the user always leaves the page after the dialog.
      /// </summary>
      private async Task DisplayAnimalNotFoundErrorMessage(Animal animal)
      {
         Logger?.ReportVerbose(LogCategory, $"About to display animal not found error message for animal with id:{animal?.AnimalId}");
         if (IsNotConnected)
         {
            await _dialogService.DisplayConnectionErrorMsgAsync(IsNotConnected);
         }
         else
         {
            var msg = string.Format(AppResources.AnimalNotFoundErrorMessage, animal?.AnimalId);
            await _dialogService.DisplayErrorMsgAsync(msg);
         }

         await NavigationService.GoBackAsync();
      }

      /// <summary>
      /// The default of HttpStatusCode.Unused applies when no code is passed. The dialog is queued
      /// on the main thread and not awaited, so this method returns before the user chooses.
      /// </summary>
      private void DisplayAnimalRetrievalErrorMessage(HttpStatusCode code = HttpStatusCode.Unused)
      {
         Logger?.ReportVerbose(LogCategory, $"About to display cow info retrival error message for code= {code}");
         if (IsNotConnected)
         {
            Logger?.ReportVerbose(LogCategory, $"No internet connection current network access is: {Connectivity.NetworkAccess}");
         }
         Device.BeginInvokeOnMainThread(async () =>
         {
            // True means retry, which re-enters RetrieveAnimalInfo; a failure there reaches this
            // dialog again, so retries can repeat for as long as the user keeps choosing retry.
            if (await _dialogService.DisplayConnectionErrorRetryMsgAsync(IsNotConnected))
            {
               await OnRetryClick();
            }
            else
            {
               await OnCancelClick();
            }
         });
      }

      private async Task OnRetryClick()
      {
         Logger?.ReportVerbose(LogCategory, $"user chose to retry. Trying to reload animal:{Animal.AnimalId}");
         await RetrieveAnimalInfo();
      }

      private async Task OnCancelClick()
      {
         Logger?.ReportVerbose(LogCategory, "user chose to cancel and go back to page he cam from");
         await NavigationService.GoBackAsync();
      }

      /// <summary>
      /// Recomputes IsEnabled for every existing entry from the current Animal's status, then adds
      /// BCS for cows with its own status check.
      /// </summary>
      private void InitEventsList()
      {
         foreach (var item in Actions)
         {
            item.IsEnabled = IsActionEnabled(item.Action);
         }
         if (_animalService.Settings.SystemAnimalType == AnimalType.Cow)
         {
            Actions.Add(new ActionMenuItem() { Action = ActionType.BCS, Name = AppResources.ActionMenuBcs, IsEnabled = IsActionEnabled(ActionType.BCS) });
         }
      }

      /// <summary>
      /// Reads Animal.AnimalStatus, so Animal must be non-null here. Sort also needs at least one
      /// configured sort code: if SortCodes is null, the lifted comparison null &gt; 0 is false.
      /// Example: a Milk animal with an empty SortCodes list gets Sort disabled.
      /// </summary>
      private bool IsActionEnabled(ActionType actionType)
      {
         var animalStatus = Animal.AnimalStatus;
         if (actionType == ActionType.Sort)
         {
            return _actionsByAnimalStatus[actionType].Contains(animalStatus) && _animalService.Settings.SortCodes?.Count > 0;
         }
         return _actionsByAnimalStatus[actionType].Contains(animalStatus);
      }

      private void OnAddToMyListCommand()
      {
         // The current IsFavorite value is handed to the local service. The flag is then re-read
         // from storage, so the UI shows what was actually stored rather than a local toggle.
         _localService.UpdateMyListAnimals(_animalInfo, IsFavorite);
         IsFavorite = _localService.IsInMyList(_animalInfo.AnimalIdAsInt);
         var analyticsEvent = new AppAnalyticsEvent("MyList", "Success");
         // The action property is always "Add", whatever state the list update leaves the animal
         // in.
         analyticsEvent.Properties.Action = "Add";
         AnalyticsService?.TrackEvent(analyticsEvent);
      }

      private void OnShowEventMenuTap()
      {
         ShowEventsMenu = true;
      }

      private void OnCloseActionsMenuCommand()
      {
         ShowEventsMenu = false;
      }

      private void OnEventTap()
      {
         // The selection is taken and cleared first, so tapping the same item again raises a new
         // selection. Null and disabled selections stop here with no navigation.
         var action = SelectedActionMenuItem;
         SelectedActionMenuItem = null;
         if (action == null || !action.IsEnabled) return;
         var actionPageParams = new AnimalAction()
         {
            Animal = AnimalInfo,
            ActionInfo = action
         };
         // Stays EmptyActionPage for any action the switch does not list.
         var viewToNavigateTo = AppActionsViews.EmptyActionPage;
         switch (actionPageParams.ActionInfo.Action)
         {
            case ActionType.Sort:
               viewToNavigateTo = AppActionsViews.SortActionPage;
               break;
            case ActionType.Insemination:
               viewToNavigateTo = AppActionsViews.InseminationActionPage;
               break;
            case ActionType.VetEvent:
               viewToNavigateTo = AppActionsViews.VetActionPage;
               break;
            case ActionType.PdCheck:
               viewToNavigateTo = AppActionsViews.PDCheckActionPage;
               // PdCheck alone also passes daysAfterInsemination. It returns early so the shared
               // navigation below does not open a second page.
               NavigationService.NavigateAsync(viewToNavigateTo.ToString(), ("action", actionPageParams), ("daysAfterInsemination", AnimalInfo.DaysAfterInsemination));
               return;
            case ActionType.Calving:
               viewToNavigateTo = AppActionsViews.CalvingActionPage;
               break;
            case ActionType.GroupChange:
               viewToNavigateTo = AppActionsViews.GroupChangeActionPage;
               break;
            case ActionType.TagAssign:
               viewToNavigateTo = AppActionsViews.TagAssignActionPage;
               break;
            case ActionType.CodeAssign:
               viewToNavigateTo = AppActionsViews.CodeAssignActionPage;
               break;
            case ActionType.Dry:
               viewToNavigateTo = AppActionsViews.DryActionPage;
               break;
            case ActionType.BCS:
               viewToNavigateTo = AppActionsViews.BcsActionPage;
               break;
         }


         // The view name comes from the enum's ToString. The navigation task is not awaited, so
         // OnEventTap returns before the page opens and navigation errors are not observed here.
         NavigationService.NavigateAsync(viewToNavigateTo.ToString(), ("action", actionPageParams));
      }
   }
}
