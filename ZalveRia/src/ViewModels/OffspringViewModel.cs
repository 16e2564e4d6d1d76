/*
 * Holds the editable data for one offspring in a form: the model being built, the lists of choices
 * the view binds to, and a command for the gender buttons. The constructor registers the command
 * and then builds the model with normal state and normal destination as defaults. It subscribes to
 * the model's property changes and fills the choice lists with translated texts. Any change raised
 * by the model, and each completed gender tap, sets the inherited IsChanged flag, so the owning
 * screen can tell that the form was edited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZalveRia.Models.Actions;
using ZalveRia.Resources.Translations;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    /// <summary>
    /// Form section for one offspring; the inherited IsChanged flag signals edits to whoever hosts
    /// it.
    /// </summary>
    public class OffspringViewModel:ControlBaseViewModel
    {
        #region Fields

        private OffspringModel _model;
        private List<CalvingDestinationModel> _calvingDestinations;
        private List<OffspringStateModel> _offspringStates;
        /// <summary>
        /// Button items for the gender picker; their IsSelected flags mirror Model.SelectedGender.
        /// </summary>
        private List<Models.GenderButtonActionItem> _genders;
        private string _name;
        #endregion

        #region ActionCommandable
        public ICommand GenderTapCommand { get; set; }

        private void RegisterCommands()
        {
            GenderTapCommand = new Command<ItemTapCommandContext>(OnGenderTapCommand);
        }
        /// <summary>
        /// Acts as a toggle. All buttons are cleared first, so that at most one is ever shown
        /// selected. Tapping the gender already chosen resets it to None and leaves every button
        /// unselected. Tapping another gender selects only that button.
        /// </summary>
        private void OnGenderTapCommand(ItemTapCommandContext context)
        {
            foreach (var g in Genders)
            {
                g.IsSelected = false;
            }

            if (context.Item is Models.GenderButtonActionItem item)
            {
                // When the same gender is tapped again, the method returns before IsChanged is
                // set. Any edit flag then comes only from the model's own PropertyChanged handler.
                if (Model.SelectedGender == item.Gender)
                {
                    Model.SelectedGender = Gender.None;
                    return;
                }

                item.IsSelected = true;
                Model.SelectedGender = item.Gender;
            }

            // This is also reached when the tapped item is not a gender button. In that case all
            // buttons have been cleared, but the model is left unchanged.
            IsChanged = true;
        }


        #endregion

        #region Propreties

        public OffspringModel Model
        {
            get { return _model; }
            set { SetProperty(ref _model, value); }
        }

        public List<CalvingDestinationModel> Destinations
        {
            get { return _calvingDestinations; }
            set { SetProperty(ref _calvingDestinations, value); }
        }

        public List<OffspringStateModel> OffspringStates
        {
            get { return _offspringStates; }
            set { SetProperty(ref _offspringStates, value); }
        }
        public List<Models.GenderButtonActionItem> Genders
        {
            get { return _genders; }
            set { SetProperty(ref _genders, value); }
        }

        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value);}
        }

        #endregion

        #region Ctor

        /// <summary>
        /// Commands are registered before InitModel, so GenderTapCommand already exists when the
        /// list properties first notify the view.
        /// </summary>
        public OffspringViewModel()
        {
            RegisterCommands();

            InitModel();
        }

        private void InitModel()
        {
            // The defaults are set in the initializer, before the PropertyChanged handler is
            // attached, so building the model does not mark the form as changed.
            Model = new OffspringModel
            {
                SelectedState = new OffspringStateModel { State = OffspringState.Normal },
                CalvingDestination = new CalvingDestinationModel { Destination = CalvingDestinies.Normal },
            };

            Model.PropertyChanged += ModelOnPropertyChanged;

            //hardcoded

            Destinations = new List<CalvingDestinationModel>()
            {
                new CalvingDestinationModel{Destination = CalvingDestinies.Sold,DisplayText = AppResources.CalvingDestiniesSold},
                new CalvingDestinationModel{Destination = CalvingDestinies.Stillborn,DisplayText = AppResources.CalvingDestiniesStillborn},
                new CalvingDestinationModel{Destination = CalvingDestinies.DeadAfterCalving,DisplayText = AppResources.CalvingDestiniesDeadAfterCalving},
                new CalvingDestinationModel{Destination = CalvingDestinies.Normal,DisplayText = AppResources.CalvingDestiniesNormal},
            };

            // Sorts by the translated text using ordinal comparison, that is, by character code.
            // The order therefore follows the current language, and uppercase letters sort before
            // lowercase, so "Zebra" comes before "apple".
            Destinations?.Sort((x, y) =>
                               {
                                   return string.Compare(x.DisplayText, y.DisplayText, StringComparison.Ordinal);
                               }
                              );

            OffspringStates = new List<OffspringStateModel>()
            {
                new OffspringStateModel{ State = OffspringState.Abnormal,DisplayText = AppResources.OffspringStateAbnormal},
                new OffspringStateModel{ State = OffspringState.Premature,DisplayText = AppResources.OffspringStatePremature},
                new OffspringStateModel{ State = OffspringState.Normal,DisplayText = AppResources.OffspringStateNormal},
            };

            OffspringStates?.Sort((x, y) =>
            {
                return string.Compare(x.DisplayText, y.DisplayText, StringComparison.Ordinal);
            }
            );

            // Gender buttons are left in this fixed order, male first, and are not sorted.
            Genders = new List<Models.GenderButtonActionItem>()
            {
                new Models.GenderButtonActionItem{ActionName = AppResources.Male,Gender = Gender.Male},
                new Models.GenderButtonActionItem{ActionName = AppResources.Female,Gender = Gender.Female}
            };
        }

        /// <summary>
        /// Every property change on the model marks the form as edited, whatever the new value is.
        /// </summary>
        private void ModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IsChanged = true;
        }

        #endregion

    }
}
