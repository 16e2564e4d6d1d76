// Stand-in for Prism (Prism.Mvvm): BindableBase and the view-model locator (explicit mapping or the Views -> ViewModels convention).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    /// <summary>
    /// Raises PropertyChanged after SetProperty stores a changed value. Unlike Prism's BindableBase
    /// there is no SetProperty overload that takes an onChanged callback.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(string propertyName) =>
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);
    }

    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty = BindableProperty.CreateAttached(
            "AutowireViewModel", typeof(bool), typeof(ViewModelLocator), false, propertyChanged: OnAutowireViewModelChanged);

        public static bool GetAutowireViewModel(BindableObject bindable) => (bool)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool value) => bindable.SetValue(AutowireViewModelProperty, value);

        private static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if ((bool)newValue && bindable.BindingContext == null)
            {
                ViewModelLocationProvider.AutowireViewModel(bindable);
            }
        }
    }

    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<Type, Type> _mappings = new Dictionary<Type, Type>();
        private static Func<object, Type, object> _factory = (view, type) => Activator.CreateInstance(type);

        public static void Register<TView, TViewModel>() => Register(typeof(TView), typeof(TViewModel));

        public static void Register(Type viewType, Type viewModelType)
        {
            lock (_mappings)
            {
                _mappings[viewType] = viewModelType;
            }
        }

        // The factory gets the view and the view-model type; the application resolves it from its container.
        public static void SetDefaultViewModelFactory(Func<object, Type, object> factory) => _factory = factory;

        public static Type GetViewModelType(Type viewType)
        {
            lock (_mappings)
            {
                if (_mappings.TryGetValue(viewType, out var mapped))
                {
                    return mapped;
                }
            }
            var name = viewType.FullName;
            // Always appends ViewModel: a view named MainView maps here to MainViewViewModel,
            // where Prism's convention gives MainViewModel. Only the view's own assembly is
            // searched.
            return name.Contains(".Views.")
                ? viewType.Assembly.GetType(name.Replace(".Views.", ".ViewModels.") + "ViewModel")
                : null;
        }

        // Sets the view's BindingContext to a new view model; a view with no view model is left as it is.
        public static void AutowireViewModel(BindableObject view)
        {
            var viewModelType = GetViewModelType(view.GetType());
            if (viewModelType != null)
            {
                view.BindingContext = _factory(view, viewModelType);
            }
        }
    }
}
