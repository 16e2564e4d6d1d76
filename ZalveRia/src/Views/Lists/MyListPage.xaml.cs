/*
 * Code-behind whose constructor only loads the XAML-compiled list page; unlike the animal list
 * page, it adds no expand or collapse handlers.
 */
using ZalveRia.Resources.Translations;
using ZalveRia.ViewModels.Lists;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Lists
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyListPage
    {
        public MyListPage()
        {
            InitializeComponent();
        }
    }
}
