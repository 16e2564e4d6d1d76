/*
 * Diagnosis, treatment and drug lists for vet events, each item an id with a name;
 * VetActionPageViewModel loads them and matches saved ids.
 */
using System.Collections.Generic;

namespace ZalveRia.Models
{
    public class VetActionAdditionalData
    {
        public List<VetActionItem> Diagnoses { get; set; }

        public List<VetActionItem> Treatments { get; set; }

        public List<VetActionItem> Drugs { get; set; }
    }

    public class VetActionItem
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
