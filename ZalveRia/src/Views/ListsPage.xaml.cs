/*
 * Page deriving from SafeAreaContentPage; the constructor does nothing beyond loading the layout
 * declared in its XAML.
 */
using ZalveRia.ViewModels;
using ZalveRia.ViewModels.Lists;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views
{
	public partial class ListsPage : Evnotor.Mobile.CoreStandard.Controls.SafeAreaContentPage
	{
		public ListsPage()
		{
			InitializeComponent();
		}
	}
}
