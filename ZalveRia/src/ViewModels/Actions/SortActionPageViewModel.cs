/*
 * Shows the sort codes from the animal settings that have both a name and a description, and lets
 * the user pick or clear one. Page validity follows the selection: a chosen code makes the page
 * valid, and clearing it makes the page invalid. If exactly one code is offered, it is selected in
 * advance. Save wraps the chosen code and the animal id in a SortCodeRequest and passes it to the
 * base SaveActionAsync.
 */
using ZalveRia.Events;
using ZalveRia.Models.Actions;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using AnimalInfo.Core.Models.Actions;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
	public class SortActionPageViewModel : ActionPageViewModel
	{
		private List<AppSortCode> _sortCodes;
		public ICommand SaveSortActionCommand { get; set; }

		public ICommand SelectionChangedCommand { get; set; }
		public ICommand ClearCommand { get; set; }

		public List<AppSortCode> SortCodes
		{
			get => _sortCodes;
			set => SetProperty(ref _sortCodes, value);
		}

		private AppSortCode _selectedSortCode;
		public AppSortCode SelectedSortCode
		{
			get => _selectedSortCode;
			set
			{
				SetProperty(ref _selectedSortCode, value);
				// IsValid is recomputed after every assignment, so both the initial null and a
				// cleared selection leave the page invalid.
				IsValid = _selectedSortCode != null;
			}
		}

		public SortActionPageViewModel(
			INavigationService navigationService,
			LoggingService loggerProvider,
			AppAnalyticsService analyticsService,
			AnimalService animalService,
			NetworkService actionService,
			ConnectivityService connectivityService,
			DialogService dialogService,
			IEventAggregator aggregator)
			: base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, aggregator)
		{
			RegisterCommands();
			SelectedSortCode = null;
			// Codes with an empty or null name or description are dropped, so they can never be
			// selected.
			SortCodes = AnimalService.Settings.SortCodes.Where(s => !string.IsNullOrEmpty(s.CodeName) && !string.IsNullOrEmpty(s.SortDescription)).ToList();
			// With exactly one usable code it is selected at once, which also makes the page
			// valid. With zero codes nothing is selected.
			if (SortCodes?.Count == 1)
			{
				SelectedSortCode = SortCodes.First();
			}
		}

		private void RegisterCommands()
		{
			SaveSortActionCommand = new Command(async () => await OnSaveSortActionCommand());
			ClearCommand = new Command(OnClearCommand);
		}

		private async Task OnSaveSortActionCommand()
		{
			IsBusy = true;
			try
			{
				var cmd = new SortCodeRequest { AnimalId = Action.Animal.AnimalIdAsInt, AppSortCode = SelectedSortCode };
				await SaveActionAsync(new List<BaseAction> { cmd }, null);
			}
			catch (Exception ex)
			{
				// Only the failure path resets IsBusy here. The success path leaves it as it was
				// set above.
				IsBusy = false;
				var error = new AppAnalyticsError(ex);
				AnalyticsService?.TrackError(error);
			}
		}

		private void OnClearCommand()
		{
			SelectedSortCode = null;
		}
	}
}
