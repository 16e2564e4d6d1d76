/*
 * A change-tracking base view model: setting IsValid or IsChanged stores the value through
 * SetProperty and then raises the public Changed delegate with null event args, and AcceptChanges
 * clears the changed flag.
 */
using System;

namespace ZalveRia.ViewModels
{
    public class ControlBaseViewModel : MvvmHelpers.BaseViewModel, System.ComponentModel.IChangeTracking
    {
        private bool _isChanged;
        private bool _isValid = true; 
        public EventHandler Changed;

        public bool IsValid
        {
            get => _isValid;
            set
            {
                SetProperty(ref _isValid, value);
                // Because of this line, setting IsValid raises Changed twice: once from the
                // IsChanged setter and once below.
                IsChanged = true;
                Changed?.Invoke(this, null);
            }
        }
        
        public void AcceptChanges()
        {
            IsChanged = false;
        }

        public bool IsChanged
        {
            get => _isChanged;
            set
            {
                SetProperty(ref _isChanged, value);
                Changed?.Invoke(this, null);
            }
        }
    }
}
