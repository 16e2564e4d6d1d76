/*
 * A bindable animal record: ids, status, group and tags are plain properties, and only IsSelected
 * and EnableRemovalFromFavorite go through SetProperty and raise change notifications for a bound
 * list. AnimalIdAsInt is the id the vet page puts into a saved action.
 */
using Prism.Mvvm;

namespace ZalveRia.Models.Animal
{
    public class Animal : BindableBase
    {
        private bool _isSelected;
        private bool _enableRemovalFromFavorite;

        public string AnimalId { get; set; }

        public int AnimalIdAsInt { get; set; }

        public FenvelioAnimalStatus AnimalStatus { get; set; }

        public int GroupNumber { get; set; }

        public int ActiveTag { get; set; }

        public string PassiveTag1 { get; set; }

        public string PassiveTag2 { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool EnableRemovalFromFavorite
        {
            get => _enableRemovalFromFavorite;
            set => SetProperty(ref _enableRemovalFromFavorite, value);
        }
    }
}
