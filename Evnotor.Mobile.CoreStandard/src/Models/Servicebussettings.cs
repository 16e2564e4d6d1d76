/*
 * Groups a namespace, an endpoint, a service URL, a SAS token and credentials, and is referenced
 * by UserIdentity.ServiceBusSettings.
 */
namespace Evnotor.Mobile.CoreStandard.Models
{
    public class Servicebussettings
    {
        public string Namespace { get; set; }
        public string ApplicationEndpoint { get; set; }
        public string ServiceUrl { get; set; }
        public string SasToken { get; set; }
        public Credentials Credentials { get; set; }
    }
}
