/*
 * Lets the user pick a body condition score from 1 to 5 in quarter steps. It saves the score for
 * the page's animal as a single BcsAction through the base class save flow, which shows the result
 * and goes back on success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalveRia.Models.Actions;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using Prism.Events;
using Prism.Navigation;
using System;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Actions
{
    public class BcsActionPageViewModel : ActionPageViewModel
    {
        private List<double> _bcsValues;
        private double _selectedBcs = 1;
        public BcsActionPageViewModel(INavigationService navigationService, LoggingService loggerProvider, 
            AppAnalyticsService analyticsService, AnimalService animalService, NetworkService actionService, 
            ConnectivityService connectivityService, DialogService dialogService, IEventAggregator aggregator)
            : base(navigationService, loggerProvider, analyticsService, animalService, actionService, 
                  connectivityService, dialogService, aggregator)
        {
            // Spacing matches StepFrequency, so every snapped value is one of these entries.
            BcsValues = new List<double> {1, 1.25,1.5,1.75,2,2.25,2.5,2.75,3,3.25,3.5,3.75,4,4.25,4.5,4.75,5};
            InitCommands();
        }

        public List<double> BcsValues
        {
            get => _bcsValues;
            set => SetProperty(ref _bcsValues, value);
        }


        public double StepFrequency => 0.25;


        public double SelectedBcs
        {
            get => _selectedBcs;
            set
            {
                // Snaps to the nearest quarter. For example, 2.6 / 0.25 = 10.4 rounds to 10 and
                // gives 2.5. Math.Round rounds halves to even, so 2.625 gives 10.5, then 10, then
                // 2.5.
                double newSelectedBCS = Math.Round(value / StepFrequency) * StepFrequency;
                // Only a real change stores the value and raises PropertyChanged, which also marks
                // the page unsaved in the base class.
                if (Math.Abs(_selectedBcs - newSelectedBCS) > 0) //changes must not be compared using '!='
                {
                    SetProperty(ref _selectedBcs, newSelectedBCS);
                }
            }
        }

        public System.Windows.Input.ICommand SaveBcsActionCommand { get; set; }

        private void InitCommands()
        {
            SaveBcsActionCommand = new Command(async()=>await OnSaveBcsActionCommand());
        }

        private async Task OnSaveBcsActionCommand()
        {
            // The base save clears IsBusy on failure. On success it stays set until the page
            // navigates back.
            IsBusy = true;

            //Create BcsAction and save
            BcsAction bcsAction = new BcsAction
            {
                AnimalId = Action.Animal.AnimalIdAsInt,
                CurrentDate = DateTime.Now.Date,
                Bcs = SelectedBcs
            };

            await SaveActionAsync(new List<BaseAction>(){bcsAction});
        }
    }
}
