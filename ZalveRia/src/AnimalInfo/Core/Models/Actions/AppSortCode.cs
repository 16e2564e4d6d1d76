/*
 * Plain settable data object holding an integer code and two text fields.
 */
namespace AnimalInfo.Core.Models.Actions
{
   public class AppSortCode
    {
        public int CodeId { get; set; }
        public string CodeName { get; set; }
        public string SortDescription { get; set; }
    }
}
