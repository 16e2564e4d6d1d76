using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Actions
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SortActionPage
    {
        /// <summary>
        /// Sort code page; all behaviour is in XAML.
        /// </summary>
        public SortActionPage()
        {
            InitializeComponent();
        }
    }
}
