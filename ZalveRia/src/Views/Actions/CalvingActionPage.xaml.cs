/*
 * Loads the XAML-compiled page and wires one focus handler.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CalvingActionPage
	{
		public CalvingActionPage ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Opens mannerOfCalving's suggestion list on focus, so choices appear before anything is
		/// typed.
		/// </summary>
		private void MannerOfCalving_OnFocused(object sender, FocusEventArgs e)
		{
			mannerOfCalving.ShowSuggestions();
		}
    }
}
