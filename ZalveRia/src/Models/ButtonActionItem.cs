/*
 * Selectable buttons for action pages: the base holds the label and a notifying IsSelected, and
 * each subclass adds the enum value its button stands for. ActionName is a plain property, so a
 * change after binding raises no notification.
 */
using ZalveRia.Models.Actions;
using Prism.Mvvm;

namespace ZalveRia.Models
{
    public class ButtonActionItem : BindableBase
    {
        private bool _isSelected;

        public string ActionName { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    public class InseminationButtonActionItem : ButtonActionItem
    {
        public InseminationType Action { get; set; }
    }

    public class PdButtonActionItem : ButtonActionItem
    {
        public PDStatus Status { get; set; }
    }

    public class TagButtonActionItem : ButtonActionItem
    {
        public TagType TagType { get; set; }
    }

    public class GenderButtonActionItem : ButtonActionItem
    {
        public Gender Gender { get; set; }
    }
}
