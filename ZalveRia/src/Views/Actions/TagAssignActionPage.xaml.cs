/*
 * Code-behind for a SafeAreaContentPage whose constructor does nothing beyond building its
 * XAML-declared controls.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
    public partial class TagAssignActionPage : Evnotor.Mobile.CoreStandard.Controls.SafeAreaContentPage
    {
        public TagAssignActionPage()
        {
            InitializeComponent();
        }

    }
}
