/*
 * Code-behind for a page derived from SafeAreaContentPage; its constructor only loads the XAML
 * layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
    public partial class PDCheckActionPage : Evnotor.Mobile.CoreStandard.Controls.SafeAreaContentPage
    {
        public PDCheckActionPage()
        {
            InitializeComponent();
        }
    }
}
