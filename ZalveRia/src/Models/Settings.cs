/*
 * Holds the system's animal type and its sort codes; SortCodes starts null.
 */
using System.Collections.Generic;
using AnimalInfo.Core.Models.Actions;

namespace ZalveRia.Models
{
    public class Settings
    {
        public AnimalType SystemAnimalType { get; set; }

        public List<AppSortCode> SortCodes { get; set; }
    }
}
