/*
 * Extends Animal with a sort code, a reason and a visibility flag. Their setters go through
 * Prism's SetProperty, which raises change notification when a value changes, so bound views
 * update.
 */
using Prism.Mvvm;

namespace ZalveRia.Models.Animal
{
    public class SortedAnimal: Animal
    {
        private bool _isVisible;
        private string _reason;
        private string _sortCode;

        public string SortCode
        {
            get => _sortCode;
            set => SetProperty(ref _sortCode, value);
        }

        public string Reason
        {
            get => _reason;
            set => SetProperty(ref _reason, value);
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }
    }
}
