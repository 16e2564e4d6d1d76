/*
 * Backs the vet event page. On navigation it takes the vets, loads diagnosis, treatment and drug
 * lists, puts the most used diagnoses first and disables save. Choosing a diagnosis, through the
 * bound property or a suggestion command, enables save and refills treatment and drug from the
 * local history for that diagnosis. Saving builds one VetAction from the selections, with 0 for
 * any unset vet, treatment or drug, hands it to the base SaveActionAsync and, when IsSuccess holds
 * afterwards, writes it to the local vet event history.
 */
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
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
    public class VetActionPageViewModel : ActionPageViewModel
    {
        private readonly LocalService _localService;

        private List<VetActionItem> _diagnoses;
        private List<VetActionItem> _treatments;
        private List<VetActionItem> _drugs;
        private List<User> _vets;

        private VetActionItem _selectedDiagnosis;
        private VetActionItem _selectedTreatment;
        private VetActionItem _selectedDrug;
        private User _selectedVet;

        /// <summary>
        /// Both default to the moment the view model is built; the date has no time part and the
        /// time is the time of day.
        /// </summary>
        private DateTime _selectedDate = DateTime.Now.Date;
        private TimeSpan _selectedTime = DateTime.Now.TimeOfDay;

        /// <summary>
        /// Bound texts start empty, not null; OnDiagnosisSelected rewrites the treatment and drug
        /// texts to the prefilled names.
        /// </summary>
        private string _selectedDiagnosisText = string.Empty;
        private string _selectedTreatmentText = string.Empty;
        private string _selectedDrugText = string.Empty;
        private string _selectedVetText = string.Empty;

        public VetActionPageViewModel(INavigationService navigationService, LoggingService loggerProvider,
            AppAnalyticsService analyticsService, AnimalService animalService, NetworkService actionService,
            ConnectivityService connectivityService, DialogService dialogService, IEventAggregator aggregator,
            LocalService localService)
            : base(navigationService, loggerProvider, analyticsService, animalService, actionService, connectivityService, dialogService, aggregator)
        {
            _localService = localService;

            RegisterCommands();

            IsBusy = true;
        }

        private void RegisterCommands()
        {
            // The command starts the save without awaiting it; errors are caught inside
            // OnSaveVetActionCommand, not by the command.
            SaveVetActionCommand = new Command(async () => await OnSaveVetActionCommand());
            // Suggestions assign through the property setters, so picking a diagnosis also runs
            // the history prefill.
            SuggestionDiagnosisCommand = new Command<VetActionItem>(d => SelectedDiagnosis = d);
            SuggestionTreatmentCommand = new Command<VetActionItem>(t => SelectedTreatment = t);
            SuggestionDrugCommand = new Command<VetActionItem>(d => SelectedDrug = d);
            SuggestionVetCommand = new Command<User>(v => SelectedVet = v);
        }

        /// <summary>
        /// Fills treatment and drug with the ones last saved for this diagnosis, if any.
        /// </summary>
        private void OnDiagnosisSelected()
        {
            // Save is enabled exactly when a diagnosis is chosen; clearing it disables save and
            // leaves treatment and drug as they were.
            IsValid = SelectedDiagnosis != null;
            if (SelectedDiagnosis == null || !_localService.GetVetEventFromHistory(SelectedDiagnosis.Id, out var history))
            {
                return;
            }

            // A saved id not in the current list, or a null list, gives null, which also empties
            // the bound text.
            SelectedTreatment = Treatments?.FirstOrDefault(t => t.Id == history.VetAction.Treatment);
            SelectedTreatmentText = SelectedTreatment?.Name ?? string.Empty;
            SelectedDrug = Drugs?.FirstOrDefault(d => d.Id == history.VetAction.Drug);
            SelectedDrugText = SelectedDrug?.Name ?? string.Empty;
        }

        private async Task OnSaveVetActionCommand()
        {
            try
            {
                // Guards the save even if the command runs while IsValid is false.
                if (SelectedDiagnosis == null)
                    return;

                IsBusy = true;

                // Example: no vet, treatment id 4 and no drug give ResponsiblePersonId 0,
                // Treatment 4 and Drug 0.
                var action = new VetAction
                {
                    AnimalId = Action.Animal.AnimalIdAsInt,
                    CurrentDate = SelectedDate.Date,
                    Time = SelectedTime,
                    ResponsiblePersonId = SelectedVet?.Id ?? 0,
                    Diagnosis = SelectedDiagnosis.Id,
                    Treatment = SelectedTreatment?.Id ?? 0,
                    Drug = SelectedDrug?.Id ?? 0
                };

                // Sent as a one-item list; the history step below depends on IsSuccess after this
                // await.
                await SaveActionAsync(new List<BaseAction> { action });
                // Only a saved event counts towards the most used diagnoses.
                if (IsSuccess)
                {
                    _localService.UpdateVetEventHistory(new VetActionHistoryModel(action, SelectedDiagnosis.Name));
                }
            }
            catch (Exception e)
            {
                // On an exception the busy state is cleared and the error tracked in analytics; no
                // dialog is shown here.
                IsBusy = false;
                AnalyticsService?.TrackError(new AppAnalyticsError(e));
            }
        }

        /// <summary>
        /// Loads the vet lists; the most used diagnoses come first, the rest keep the server order.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                // Vets are read from AnimalService.Vets as it stands; no request is made for them
                // here.
                Vets = AnimalService.Vets;

                // A null result leaves empty lists rather than null for the bindings.
                var data = await ActionService.GetVetActionAdditionalData();
                Treatments = data?.Treatments ?? new List<VetActionItem>();
                Drugs = data?.Drugs ?? new List<VetActionItem>();

                // Diagnosis ids by ascending Rank, so the lowest rank takes the first place.
                var mostUsed = _localService.GetVetCommonUsedDiagnosis()
                    .OrderBy(m => m.Rank)
                    .Select(m => m.VetActionHistoryModel.VetAction.Diagnosis)
                    .ToList();
                // Each ranked id sorts by its place in mostUsed and every other one by
                // mostUsed.Count; OrderBy is stable. Example: mostUsed [7, 3] with server order 1,
                // 3, 5, 7 gives 7, 3, 1, 5.
                Diagnoses = (data?.Diagnoses ?? new List<VetActionItem>())
                    .OrderBy(d => mostUsed.Contains(d.Id) ? mostUsed.IndexOf(d.Id) : mostUsed.Count)
                    .ToList();

                // Save stays disabled until a diagnosis is chosen.
                IsValid = false;
            }
            catch (Exception e)
            {
                // On failure the lists keep whatever was set before the error and IsValid is left
                // as it was.
                Logger.ReportError("View Models", $"OnNavigatedTo error {e}");
            }

            // Runs after loading, also when loading failed.
            base.OnNavigatedTo(parameters);
        }

        public ICommand SaveVetActionCommand { get; set; }

        public ICommand SuggestionDiagnosisCommand { get; set; }

        public ICommand SuggestionTreatmentCommand { get; set; }

        public ICommand SuggestionDrugCommand { get; set; }

        public ICommand SuggestionVetCommand { get; set; }

        public List<VetActionItem> Diagnoses
        {
            get => _diagnoses;
            set => SetProperty(ref _diagnoses, value);
        }

        public List<VetActionItem> Treatments
        {
            get => _treatments;
            set => SetProperty(ref _treatments, value);
        }

        public List<VetActionItem> Drugs
        {
            get => _drugs;
            set => SetProperty(ref _drugs, value);
        }

        public List<User> Vets
        {
            get => _vets;
            set => SetProperty(ref _vets, value);
        }

        public VetActionItem SelectedDiagnosis
        {
            get => _selectedDiagnosis;
            set
            {
                // SetProperty returns false for the item already selected, so reselecting it does
                // not rerun the prefill over a treatment and drug the user changed.
                if (SetProperty(ref _selectedDiagnosis, value))
                {
                    OnDiagnosisSelected();
                }
            }
        }

        public VetActionItem SelectedTreatment
        {
            get => _selectedTreatment;
            set => SetProperty(ref _selectedTreatment, value);
        }

        public VetActionItem SelectedDrug
        {
            get => _selectedDrug;
            set => SetProperty(ref _selectedDrug, value);
        }

        public User SelectedVet
        {
            get => _selectedVet;
            set => SetProperty(ref _selectedVet, value);
        }

        public string SelectedDiagnosisText
        {
            get => _selectedDiagnosisText;
            set => SetProperty(ref _selectedDiagnosisText, value);
        }

        public string SelectedTreatmentText
        {
            get => _selectedTreatmentText;
            set => SetProperty(ref _selectedTreatmentText, value);
        }

        public string SelectedDrugText
        {
            get => _selectedDrugText;
            set => SetProperty(ref _selectedDrugText, value);
        }

        public string SelectedVetText
        {
            get => _selectedVetText;
            set => SetProperty(ref _selectedVetText, value);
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
    }
}
