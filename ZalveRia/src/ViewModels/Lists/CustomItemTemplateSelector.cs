/*
 * Picks a row template for each list item by its model type, so one list view can show sick,
 * insemination, sorted and vet-visit animals with different layouts. The four templates are
 * assigned through the public properties.
 */
using ZalveRia.Models.Animal;
using Xamarin.Forms;

namespace ZalveRia.ViewModels.Lists
{
    public class CustomItemTemplateSelector : Xamarin.Forms.DataTemplateSelector
    { 
        public DataTemplate SuspectedSickAnimalTemplate { get; set; }

        public DataTemplate InseminationAnimalTemplate { get; set; }

        public DataTemplate SortedAnimalTemplate { get; set; }

        public DataTemplate VetVisitTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
              

            // Types are tested in this order and the first match wins; any other item gets a null
            // template.
            if (item is SickAnimalModel)
            {
                return SuspectedSickAnimalTemplate;
            }
            else if (item is InseminationAnimal)
            {
                return InseminationAnimalTemplate;
            }
            else if (item is SortedAnimal)
            {
                return SortedAnimalTemplate;
            }
            else if (item is VetVisitAnimal)
            {
                return VetVisitTemplate;
            }
          

            return null;
        }
       
    }
   
}
