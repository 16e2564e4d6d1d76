/*
 * Lets the user edit an animal's active and passive tags, each through its own TagViewModel. The
 * active option is offered only when the system animal type is Cow. On navigation it records the
 * animal's current tags and builds both tag view models with those values accepted as the
 * baseline. It then wires their Changed events to recompute IsChanged and IsValid, and subscribes
 * to NFC tag events, which are unsubscribed again on leaving. NFC reads go to whichever tag type
 * is selected. Save merges new, removed or unchanged values per tag into one TagAssignmentAction,
 * saves it through the base class, then asks for the animal list to be reloaded.
 */
using ZalveRia.Consts;
using ZalveRia.Events;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Providers;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
	/// <summary>
	/// View model for assigning, changing or removing an animal's active (VALDERO) and passive tags,
	/// where tag numbers can also arrive from NFC reads.
	/// </summary>
	public class TagAssignActionPageViewModel : ActionPageViewModel
	{
		private TagViewModel _valderoTagVM;
		private TagViewModel _passiveTagVM;
		public ICommand SaveTagAssignCommand { get; set; }

		private readonly IEventAggregator _eventAggregator;
		private readonly INfcProvider _nfcProvider;

		public ICommand SelectTagTypeCommand { get; set; }

		private List<TagButtonActionItem> _tagTypes;
		public List<TagButtonActionItem> TagTypes
		{
			get => _tagTypes;
			set => SetProperty(ref _tagTypes, value);
		}

		private TagType _selectedTagType;
		public TagType SelectedTagType
		{
			get => _selectedTagType;
			set => SetProperty(ref _selectedTagType, value);
		}

		public TagViewModel ValderoTagVM
		{
			get => _valderoTagVM;
			set => SetProperty(ref _valderoTagVM, value);
		}

		public TagViewModel PassiveTagVM
		{
			get => _passiveTagVM;
			set => SetProperty(ref _passiveTagVM, value);
		}

		/// <summary>
		/// Current tags captured in OnNavigatedTo, used on save when a tag is neither changed nor
		/// removed.
		/// </summary>
		private int _currentActiveTag;
		private string _currentPassiveTag;

		public TagAssignActionPageViewModel(
			INavigationService navigationService,
			LoggingService loggerProvider,
			AppAnalyticsService analyticsService,
			AnimalService animalService,
			NetworkService actionService,
			IEventAggregator eventAggregator,
			ConnectivityService connectivityService,
			DialogService dialogService,
			INfcProvider nfcProvider)
			: base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, eventAggregator)
		{
			IsBusy = true;
			_eventAggregator = eventAggregator;
			_nfcProvider = nfcProvider;
			Init();
			RegisterCommands();
		}

		private void Init()
		{
			var animalType = AnimalService.Settings.SystemAnimalType;
			TagTypes = new List<TagButtonActionItem>()
			{
				new TagButtonActionItem(){ActionName=AppResources.ValderoTag,TagType=Models.Actions.TagType.Active },
				new TagButtonActionItem(){ActionName=AppResources.PassiveTag,TagType=Models.Actions.TagType.Passive }
			};
			// Animal types other than Cow only get the passive tag option.
			if (animalType != AnimalType.Cow)
			{
				TagTypes.RemoveAll(t => t.TagType == Models.Actions.TagType.Active);
			}
		}

		private void OnNewNfcTag(string str)
		{
			if (string.IsNullOrEmpty(str))
			{
				return;
			}
			// The tag view model update is marshalled to the main thread. The read goes to the
			// active or passive view model according to the current SelectedTagType.
			Device.BeginInvokeOnMainThread(() => { (SelectedTagType == Models.Actions.TagType.Active ? ValderoTagVM : PassiveTagVM).OnNewTagFromNfc(str); });
		}

		/// <summary>
		/// OnNavigatedTo subscribes and OnNavigatedFrom unsubscribes, so each entry to the page
		/// should be paired with an exit to avoid duplicate handlers.
		/// </summary>
		private void HandleSubscriptions(bool unsubscribe = false)
		{
			if (!unsubscribe)
			{
				_eventAggregator.GetEvent<NfcTagDiscoveredEvent>().Subscribe(OnNewNfcTag);
			}
			else
			{
				_eventAggregator.GetEvent<NfcTagDiscoveredEvent>().Unsubscribe(OnNewNfcTag);
			}
		}

		private void RegisterCommands()
		{
			SaveTagAssignCommand = new Command(async () => await OnSaveTagAssignCommand());
			SelectTagTypeCommand = new Command<ItemTapCommandContext>(OnSelectTagTypeCommand);
		}

		private void OnSelectTagTypeCommand(ItemTapCommandContext context)
		{
			// Every item is deselected first. If the tapped item is not a TagButtonActionItem,
			// nothing stays selected and SelectedTagType keeps its old value.
			foreach (var item in TagTypes)
			{
				item.IsSelected = false;
			}
			if (context.Item is TagButtonActionItem tb)
			{
				tb.IsSelected = true;
				SelectedTagType = tb.TagType;
			}
		}

		public override void OnNavigatedTo(INavigationParameters parameters)
		{
			// The initial tab is Active when the animal has an active tag number above zero,
			// otherwise Passive.
			SelectedTagType = Action.Animal.ActiveTag > 0 ? Models.Actions.TagType.Active : Models.Actions.TagType.Passive;
			foreach (var tagType in TagTypes)
			{
				if (tagType.TagType == Models.Actions.TagType.Active)
				{
					tagType.IsSelected = SelectedTagType == Models.Actions.TagType.Active;
				}
				if (tagType.TagType == Models.Actions.TagType.Passive)
				{
					tagType.IsSelected = SelectedTagType == Models.Actions.TagType.Passive;
				}
			}

			// With no active tag, the removal code is stored as the current value, so a save that
			// leaves the active tag unchanged sends that code.
			_currentActiveTag = Action.Animal.ActiveTag > 0 ? Action.Animal.ActiveTag : TagConsts.RemoveActiveTagCode;
			_currentPassiveTag = string.IsNullOrEmpty(Action.Animal.PassiveTag1) ? string.Empty : Action.Animal.PassiveTag1;
			// Only a positive current number is shown as the initial active tag text; otherwise
			// the field starts empty.
			ValderoTagVM = new TagViewModel(Models.Actions.TagType.Active, _currentActiveTag > 0 ? _currentActiveTag.ToString() : null);
			PassiveTagVM = new TagViewModel(Models.Actions.TagType.Passive, Action.Animal.PassiveTag1);
			// Accepting changes before attaching the handlers makes the loaded values the
			// unchanged baseline, and setup triggers no Changed handling.
			ValderoTagVM.AcceptChanges();
			PassiveTagVM.AcceptChanges();
			ValderoTagVM.Changed += TagVM_Changed;
			PassiveTagVM.Changed += TagVM_Changed;

			// The page stays invalid until a tag view model reports a change.
			IsValid = false;
			HandleSubscriptions();
			base.OnNavigatedTo(parameters);
		}

		public override void OnNavigatedFrom(INavigationParameters parameters)
		{
			base.OnNavigatedFrom(parameters);
			HandleSubscriptions(true);
		}

		private void TagVM_Changed(object sender, EventArgs args)
		{
			IsChanged = PassiveTagVM.IsChanged || ValderoTagVM.IsChanged;
			// Valid needs both tag view models valid and at least one new value or removal
			// request.
			IsValid = ValderoTagVM.IsValid && PassiveTagVM.IsValid && !IsEmpty();
		}

		private bool IsEmpty()
		{
			return string.IsNullOrEmpty(ValderoTagVM.NewTag.Value) && string.IsNullOrEmpty(PassiveTagVM.NewTag.Value) && !ValderoTagVM.RemoveCurrentTag && !PassiveTagVM.RemoveCurrentTag;
		}

		private async Task OnSaveTagAssignCommand()
		{
			IsBusy = true;
			try
			{
				// Calculate active tag
				var cmd = new TagAssignmentAction { AnimalId = Action.Animal.AnimalIdAsInt, PassiveTag2 = string.Empty };
				// The removal flag wins over a new value. A non-empty new value that validates is
				// parsed as an int (for example "123" gives 123), falling back to
				// ActiveTagErrorCode if it cannot be parsed. Otherwise the current active tag is
				// resent.
				if (ValderoTagVM.RemoveCurrentTag)
				{
					// remove active tag =>
					cmd.ActiveTag = TagConsts.RemoveActiveTagCode;
				}
				else if (!string.IsNullOrEmpty(ValderoTagVM.NewTag.Value) && ValderoTagVM.NewTag.Validate())
				{
					// change active tag =>
					cmd.ActiveTag = int.TryParse(ValderoTagVM.NewTag.Value, out var activeTag)
						? activeTag
						: TagConsts.ActiveTagErrorCode;
				}
				else cmd.ActiveTag = _currentActiveTag;

				// Calculate passive tag
				if (PassiveTagVM.RemoveCurrentTag)
				{
					//remove passive tag => 
					cmd.PassiveTag1 = TagConsts.RemovePassiveTagCode;
				}
				else
				{
					// remove blank spaces from hex. 
					cmd.PassiveTag1 = !string.IsNullOrEmpty(PassiveTagVM.NewTag.Value)
						? PassiveTagVM.NewTag.Value.Replace(" ", string.Empty)
						: _currentPassiveTag;
				}

				// The reload event is published only if the save completes without throwing.
				await SaveActionAsync(new List<BaseAction> { cmd }, null);
				_eventAggregator.GetEvent<AnimalsReLoadRequestEvent>().Publish();
			}
			catch (Exception ex)
			{
				// As with the active tag, a removal flag sends RemovePassiveTagCode. Otherwise
				// spaces are stripped from a new value ("0A 1B" becomes "0A1B"), or the current
				// passive tag is kept.
				IsBusy = false;
				var error = new AppAnalyticsError(ex);
				AnalyticsService?.TrackError(error);
			}
		}
	}
}
