/*
 * Holds a hub name, a namespace and credentials, and rebuilds the connection string on each read.
 */
namespace Evnotor.Mobile.CoreStandard.Models
{
    public class NotificationHubSettings
    {
        public string HubName { get; set; }
        public string HubNamespace { get; set; }
        /// <summary>
        /// Null Credentials leaves both key values empty rather than throwing.
        /// </summary>
        public string HubConnectionString => "Endpoint=sb://" + HubNamespace + ".servicebus.windows.net/;SharedAccessKeyName=" + Credentials?.KeyName + ";SharedAccessKey=" + Credentials?.Key;
        public Credentials Credentials { get; set; }
    }
}
