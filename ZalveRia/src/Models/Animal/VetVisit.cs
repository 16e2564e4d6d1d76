using System.Collections.Generic;
using AnimalInfo.Core.Entities;

namespace ZalveRia.Models.Animal
{
    /// <summary>
    /// A vet visit and the animals listed under it.
    /// </summary>
    public class VetVisit
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<VetVisitAnimal> Animals { get; set; }
    }

    /// <summary>
    /// An animal placed on a vet visit, with the reason and the owning visit's id and name copied
    /// onto it.
    /// </summary>
    public class VetVisitAnimal : Animal
    {
        public string Reason { get; set; }

        public int VetVisitID { get; set; }
        public string VetVisitName { get; set; }

        #region Overrides

        /// <summary>
        /// Only the same instance is equal, so two rows for one animal stay apart.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        #endregion
    }
}
