/*
 * Code-behind for a SafeAreaContentPage that loads its XAML layout and, on focus events from an
 * autocomplete input, opens its suggestion list.
 */
using ZalveRia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{   
    public partial class VetActionPage : Evnotor.Mobile.CoreStandard.Controls.SafeAreaContentPage
    {
        public VetActionPage()
        {
            InitializeComponent();
        }

        private void SuggestionsView_OnFocused(object sender, FocusEventArgs e)
        {
            // The `as` cast yields null for any other sender, so the call below is skipped.
            var autoComplete = sender as Telerik.XamarinForms.Input.RadAutoCompleteView;

            autoComplete?.ShowSuggestions();
        }
    }
}
