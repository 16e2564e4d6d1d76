/*
 * Code-behind whose constructor only loads the XAML-compiled page layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DryActionPage
	{
		public DryActionPage ()
		{
			InitializeComponent ();
		}
	}
}
