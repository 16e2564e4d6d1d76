/*
 * Popup page whose constructor only loads the layout declared in its XAML.
 */
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Popups
{
	public partial class PasswordForgotPopup : Rg.Plugins.Popup.Pages.PopupPage
	{
		public PasswordForgotPopup()
		{
			InitializeComponent();
		}
	}
}
