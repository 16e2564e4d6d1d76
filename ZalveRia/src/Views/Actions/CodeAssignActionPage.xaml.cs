/*
 * Code-behind whose constructor only loads the XAML-compiled layout; the page adds no handlers or
 * state in code.
 */
using ZalveRia.ViewModels.Actions;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CodeAssignActionPage
    {
        public CodeAssignActionPage()
        {
            InitializeComponent();
        }
    }
}
