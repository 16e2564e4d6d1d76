// Stand-in for Rg.Plugins.Popup (popup page): a content page shown over the current page by PopupNavigation.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}
