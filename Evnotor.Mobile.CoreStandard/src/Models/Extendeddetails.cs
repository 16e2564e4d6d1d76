/*
 * Holds extra farm details for Farm.ExtendedDetails; Country is typed as object, so any value is
 * accepted.
 */
namespace Evnotor.Mobile.CoreStandard.Models
{
    public class Extendeddetails
    {
        public object Country { get; set; }
        public int OEM { get; set; }
        public int Dealer { get; set; }
        public string AfifarmType { get; set; }
    }
}
