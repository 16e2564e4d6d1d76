/*
 * Code-behind whose constructor only loads the XAML-compiled page and nothing else.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GroupChangeActionPage
	{
		public GroupChangeActionPage ()
		{
			InitializeComponent ();
		}
	}
}
