/*
 * Holds a bindable value with its rules; setting Value runs no rule, so callers must call
 * Validate. IsValid starts true, so a value never checked reads as valid.
 */
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;

namespace ZalveRia.Validations
{
    public class ValidatableObject<T> : BindableBase
    {
        private T _value;
        private List<string> _errors = new List<string>();
        private bool _isValid = true;

        public List<IValidationRule<T>> Validations { get; } = new List<IValidationRule<T>>();

        public T Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public List<string> Errors
        {
            get => _errors;
            private set => SetProperty(ref _errors, value);
        }

        public bool IsValid
        {
            get => _isValid;
            private set => SetProperty(ref _isValid, value);
        }

        public bool Validate()
        {
            // A new list each run, so SetProperty always notifies; two failing rules give two
            // messages and IsValid false, and no rules give true.
            Errors = Validations.Where(v => !v.Check(Value)).Select(v => v.ValidationMessage).ToList();
            IsValid = Errors.Count == 0;
            return IsValid;
        }
    }
}
