/*
 * Keeps the grouped list closed until a search is typed. Groups collapse once the native list
 * control loads, expand whenever the numeric search bar holds text, and collapse again when it is
 * cleared.
 */
using System;
using ZalveRia.Controls;
using ZalveRia.Resources.Translations;
using ZalveRia.ViewModels.Lists;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.Lists
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnimalListPage
    {
        public AnimalListPage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Collapsing only after the native control exists is what makes the list start with every
        /// group closed.
        /// </summary>
        private void ListView_OnNativeControlLoaded(object sender, EventArgs e)
        {
            listView.GetDataView().CollapseAll();
        }

        private void Bar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var filterView = sender as NumericSearchBar;
            if (filterView == null)
            {
                return;
            }
              
            var dataView = listView.GetDataView();
            // Skips toggling when the data view is absent or holds no items.
            if (dataView?.Items == null || dataView.Items.Count <= 0)
            {
                return;
            }
            
            // Null or empty text collapses every group; any text, e.g. "12", expands them all so
            // matches show.
            if (string.IsNullOrEmpty(filterView.Text))
            {
                dataView.CollapseAll();
            }
            else
            {
                dataView.ExpandAll();
            }
        }
    }
}
