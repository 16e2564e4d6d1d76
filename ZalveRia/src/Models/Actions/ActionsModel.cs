/*
 * Data shapes for animal actions: bindable menu entries, request payloads that each extend
 * BaseAction with their own fields, picker models that pair enum values with display text, and a
 * vet-action history that records when a diagnosis is used and ranks entries. Bindable classes
 * raise change notifications through Prism's SetProperty, which fires only when the new value
 * differs; the rest are plain property bags.
 */
using System;
using ZalveRia.Models.Animal;
using AnimalInfo.Core.Entities;
using Prism.Mvvm;

namespace ZalveRia.Models.Actions
{
    /// <summary>
    /// Menu entry that ties a display name to an ActionType; IsEnabled notifies bindings, and the
    /// constructor sets it so new items start enabled.
    /// </summary>
    public class ActionMenuItem : BindableBase
    {
        private bool _isEnabled;
        
        public string Name { get; set; }
        public ActionType Action { get; set; }
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        public ActionMenuItem()
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Pairs an animal with the menu item chosen for it; ActionParams wraps one of these in a
    /// single property.
    /// </summary>
    public class AnimalAction
    {
        public Models.Animal.AnimalInfo Animal { get; set; }

        public ActionMenuItem ActionInfo { get; set; }
    }

    public class ActionParams
    {
        public AnimalAction animalAction { get; set; }
    }


    public class BaseAction
    {
        public int AnimalId { get; set; }
        public DateTime CurrentDate { get; set; }
        public TimeSpan Time { get; set; }
        public int ResponsiblePersonId { get; set; }
        public int Comment { get; set; }
    }


    public class BcsAction : BaseAction
    {
        public double Bcs { get; set; }
    }

    /// <summary>
    /// OffspringAmount is a count kept apart from the Offsprings list, and nothing here keeps the
    /// two in step.
    /// </summary>
    public class CalvingAction : BaseAction
    {
        public MannerOfCalving Manner { get; set; }
        public int OffspringAmount { get; set; }
        public System.Collections.Generic.List<Offspring> Offsprings { get; set; }
        public int NewGroup { get; set; }
    }

    /// <summary>
    /// Plain payload form of a calf; OffspringModel below is its bindable form, holding picker
    /// models instead of raw enums for destiny and state.
    /// </summary>
    public class Offspring
    {
        public int? OffaspringId { get; set; }
        public string RegistrationNumber { get; set; }
        public CalvingDestinies Destiny { get; set; }
        public int? Group { get; set; }
        public int? Herd { get; set; }
        public OffspringState State { get; set; }
        public Gender Gender { get; set; }
    }

    public class CodeAssignAction : BaseAction
    {
        public int FenvelioCodeId { get; set; }
    }

    public class DryAction : BaseAction
    {
        public int NewGroup { get; set; }
        public bool RemoveTag { get; set; }
    }

    public class GroupChangeAction : BaseAction
    {
        public int NewGroup { get; set; }
    }

    /// <summary>
    /// Does not extend BaseAction, so it carries only the bull and breeder ids, with no animal,
    /// date or person.
    /// </summary>
    public class LastInseminationEvent
    {
        public int BullId { get; set; }
        public int BreederId { get; set; }
    }

    /// <summary>
    /// Each setter goes through SetProperty, so bound views refresh only when a value actually
    /// changes.
    /// </summary>
    public class OffspringModel : BindableBase
    {
        private int? _offspringId;
        private string _registrationNumber;
        private CalvingDestinationModel _calvingDestination;
        private int? _group;
        private int? _herd;
        private OffspringStateModel _selectedState;
        private Gender _selectedGender;
        /// <summary>
        /// Unlike the other members this is a plain property, so bindings that have already read it
        /// do not see a later reassignment.
        /// </summary>
        public System.Windows.Input.ICommand GenderSelectionCommand { get; set; }

        public int? OffspringId
        {
            get => _offspringId;
            set => SetProperty(ref _offspringId, value);
        }

        public string RegistrationNumber
        {
            get => _registrationNumber;
            set => SetProperty(ref _registrationNumber, value);
        }

        public CalvingDestinationModel CalvingDestination
        {
            get => _calvingDestination;
            set => SetProperty(ref _calvingDestination, value);
        }

        public int? Group
        {
            get => _group;
            set => SetProperty(ref _group, value);
        }

        public int? Herd
        {
            get => _herd;
            set => SetProperty(ref _herd, value);
        }

        public OffspringStateModel SelectedState
        {
            get => _selectedState;
            set => SetProperty(ref _selectedState, value);
        }

        public Gender SelectedGender
        {
            get => _selectedGender;
            set => SetProperty(ref _selectedGender, value);
        }
    }

    /// <summary>
    /// Each of these three models pairs an enum value with the text shown for it in a picker.
    /// </summary>
    public class MannerOfCalvingModel
    {
        public MannerOfCalving MannerOfCalving { get; set; }
        public string DisplayText { get; set; }
    }

    public class CalvingDestinationModel
    {
        public CalvingDestinies Destination { get; set; }
        public string DisplayText { get; set; }
    }

    public class OffspringStateModel
    {
        public OffspringState State { get; set; }
        public string DisplayText { get; set; }
    }

    /// <summary>
    /// IsSelected is a plain property, so changing it does not notify bindings.
    /// </summary>
    public class PDStatusModel
    {
        public string Name { get; set; }
        public PDStatus Status { get; set; }
        public bool IsSelected { get; set; }
    }

    public class SortCodeRequest : BaseAction
    {
        public AnimalInfo.Core.Models.Actions.AppSortCode AppSortCode { get; set; }
    }


    public class TagAssignmentAction : BaseAction
    {
        public int? ActiveTag { get; set; }
        public string PassiveTag1 { get; set; }
        public string PassiveTag2 { get; set; }
    }

    /// <summary>
    /// Adds nothing to BaseAction; InseminationAction extends it with an optional bull id.
    /// </summary>
    public class BreedingAction : BaseAction
    {
    }

    public class InseminationAction : BreedingAction
    {
        public int? BullId { get; set; }
    }

    public class PdCheckAction : BaseAction
    {
    }

    /// <summary>
    /// Extends the plain pregnancy check with the number of days pregnant and the insemination
    /// date.
    /// </summary>
    public class PdPlusAction : PdCheckAction
    {
        public int DaysPregnant { get; set; }
        public DateTime InseminationDate { get; set; }
    }

    public class VetAction : BaseAction
    {
        public int Diagnosis { get; set; }
        public int Treatment { get; set; }
        public int Drug { get; set; }        

        /// <summary>
        /// Two vet actions match when their diagnosis, treatment and drug ids are equal; the
        /// animal, date and person fields are ignored.
        /// </summary>
        protected bool Equals(VetAction other)
        {
            return Diagnosis == other.Diagnosis && Treatment == other.Treatment && Drug == other.Drug;
        }

        public override int GetHashCode() {
            unchecked
            {
                // Unchecked lets the multiply wrap instead of throwing. For example, Diagnosis 2,
                // Treatment 3 and Drug 5 give (794 ^ 3) = 793, then (793 * 397) ^ 5 = 314821 ^ 5 =
                // 314816.
                var hashCode = (Diagnosis * 397) ^ Treatment;
                hashCode = (hashCode * 397) ^ Drug;
                return hashCode;
            }
        }

    }

    /// <summary>
    /// A new entry counts one use, stamped with the local time at which it was created.
    /// </summary>
    public class VetActionHistoryModel
    {
        public VetActionHistoryModel(VetAction vetAction, string diagnosisName)
        {
            DiagnosisName = diagnosisName;
            VetAction = vetAction;
            LastUseDate = DateTime.Now;
            PeriodUsageCounter = 1;
        }

        public VetAction VetAction { get; set; }
        public DateTime LastUseDate { get; set; }
        public int PeriodUsageCounter { get; set; }
        public string DiagnosisName { get; set; }


        /// <summary>
        /// History entries compare by diagnosis id alone, so entries with the same diagnosis but a
        /// different treatment or drug still match.
        /// </summary>
        protected bool Equals(VetActionHistoryModel other)
        {
            return object.Equals(VetAction.Diagnosis, other.VetAction.Diagnosis);
        }
    }

    /// <summary>
    /// Wraps a history entry with a Rank that stays 0 until a caller sets it.
    /// </summary>
    public class MostUsedVetActionModel
    {
        public MostUsedVetActionModel(VetActionHistoryModel vetActionHistoryModel)
        {
            VetActionHistoryModel = vetActionHistoryModel;
        }

        public VetActionHistoryModel VetActionHistoryModel { get; set; }
        public int Rank { get; set; }
    }
}
