/*
 * Code-behind whose constructor only loads the XAML-compiled page and adds no logic of its own.
 */
using ZalveRia.Resources.Translations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BcsActionPage
	{
		public BcsActionPage ()
		{
			InitializeComponent ();
		}
	}
}
