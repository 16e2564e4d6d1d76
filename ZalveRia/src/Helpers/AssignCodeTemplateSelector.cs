/*
 * Chooses the row template for a system code item: the clicked template when the item is selected
 * and the platform is not iOS, otherwise the default template.
 */
using ZalveRia.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZalveRia.Helpers
{
    public class AssignCodeTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TemplateDefault { get; set; }
        public DataTemplate TemplateClicked { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item != null)
            {
                return (((SystemCodeModel)item).IsSelected && DeviceInfo.Platform != DevicePlatform.iOS) ? TemplateClicked : TemplateDefault;
            }
            
            // A null item gets the clicked template, not the default one.
            return TemplateClicked;
        }
    }
}
