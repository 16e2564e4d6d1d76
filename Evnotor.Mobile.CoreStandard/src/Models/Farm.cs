/*
 * Describes one farm with its nested extended details; ToString gives a short identifying line.
 */
namespace Evnotor.Mobile.CoreStandard.Models
{
    public class Farm
    {
        public int FarmCode { get; set; }
        public string Name { get; set; }
        public string SBAddress { get; set; }
        public string AdminEmail { get; set; }
        public string TimezoneID { get; set; }
        public object Address { get; set; }
        public int CultureID { get; set; }
        public Extendeddetails ExtendedDetails { get; set; }

        /// <summary>
        /// Shows only the code and the name, e.g. "Farm Code:12; Name:North", and leaves every
        /// other field out.
        /// </summary>
        public override string ToString()
        {
            return $"Farm Code:{FarmCode}; Name:{Name}";
        }
    }
}
