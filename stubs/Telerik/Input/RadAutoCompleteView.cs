// Stand-in for Telerik UI for Xamarin (RadAutoCompleteView): a text field that suggests items whose text contains what was typed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Input
{
    public class RadAutoCompleteView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadAutoCompleteView),
            propertyChanged: (b, o, n) => ((RadAutoCompleteView)b).OnPropertyChanged(nameof(Suggestions)));

        public static readonly BindableProperty SearchPathProperty = BindableProperty.Create(nameof(SearchPath), typeof(string), typeof(RadAutoCompleteView),
            propertyChanged: (b, o, n) => ((RadAutoCompleteView)b).OnPropertyChanged(nameof(Suggestions)));

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(RadAutoCompleteView), defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((RadAutoCompleteView)b).OnTextChanged((string)n));

        public static readonly BindableProperty WatermarkProperty = BindableProperty.Create(nameof(Watermark), typeof(string), typeof(RadAutoCompleteView));

        public static readonly BindableProperty SuggestionItemSelectedCommandProperty = BindableProperty.Create(nameof(SuggestionItemSelectedCommand), typeof(ICommand), typeof(RadAutoCompleteView));

        private bool _isSuggestionsOpen;
        private bool _choosing;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string SearchPath
        {
            get => (string)GetValue(SearchPathProperty);
            set => SetValue(SearchPathProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string Watermark
        {
            get => (string)GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public ICommand SuggestionItemSelectedCommand
        {
            get => (ICommand)GetValue(SuggestionItemSelectedCommandProperty);
            set => SetValue(SuggestionItemSelectedCommandProperty, value);
        }

        public IEnumerable Suggestions
        {
            get
            {
                var items = ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>();
                var text = Text;
                // Suggestions match anywhere in the item text, ignoring case, and the stub offers
                // no completion mode, unlike Telerik, whose default mode matches only at the
                // start.
                return string.IsNullOrEmpty(text)
                    ? items.ToList()
                    : items.Where(item => TextOf(item).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
        }

        public bool IsSuggestionsOpen
        {
            get => _isSuggestionsOpen;
            private set
            {
                if (_isSuggestionsOpen != value)
                {
                    _isSuggestionsOpen = value;
                    OnPropertyChanged();
                }
            }
        }

        public void ShowSuggestions() => IsSuggestionsOpen = true;

        public void ChooseSuggestion(object item)
        {
            _choosing = true;
            try
            {
                Text = TextOf(item);
            }
            finally
            {
                _choosing = false;
            }

            IsSuggestionsOpen = false;
            if (SuggestionItemSelectedCommand?.CanExecute(item) == true)
            {
                SuggestionItemSelectedCommand.Execute(item);
            }
        }

        private void OnTextChanged(string text)
        {
            OnPropertyChanged(nameof(Suggestions));
            if (!_choosing && !string.IsNullOrEmpty(text) && !(ItemsSource?.Cast<object>().Any(item => string.Equals(TextOf(item), text, StringComparison.OrdinalIgnoreCase)) ?? false))
            {
                IsSuggestionsOpen = true;
            }
        }

        private string TextOf(object item)
        {
            if (string.IsNullOrEmpty(SearchPath))
            {
                return item?.ToString() ?? string.Empty;
            }

            return item?.GetType().GetRuntimeProperty(SearchPath)?.GetValue(item)?.ToString() ?? string.Empty;
        }
    }
}
