/*
 * Loads the XAML-compiled page and provides one focus handler that opens an autocomplete control's
 * suggestion list, so several controls can share it.
 */
using ZalveRia.ViewModels.Actions;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InseminationActionPage
    {
        public InseminationActionPage()
        {
            InitializeComponent();
        }

        private void SuggestionsView_OnFocused(object sender, FocusEventArgs e)
        {
            // With the as-cast and null-conditional call, the handler does nothing when attached
            // to a control of another type.
            var suggestionsView = sender as RadAutoCompleteView;
            suggestionsView?.ShowSuggestions();
        }
    }
}
