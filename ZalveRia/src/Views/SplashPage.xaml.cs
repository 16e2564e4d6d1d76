/*
 * Code-behind whose constructor only loads the XAML-compiled splash page, with no logic of its
 * own.
 */
using ZalveRia.Resources.Translations;
using ZalveRia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SplashPage
	{
		public SplashPage()
		{
            InitializeComponent();
        }
	}
}
