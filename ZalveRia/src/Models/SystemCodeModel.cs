/*
 * A selectable code with id, name and description; only IsSelected raises change notifications, so
 * a list can toggle selection in place.
 */
using Prism.Mvvm;

namespace ZalveRia.Models
{
    public class SystemCodeModel : BindableBase
    {
        private bool _isSelected;

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
