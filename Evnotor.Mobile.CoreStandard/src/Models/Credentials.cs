/*
 * Holds a key name, a key and access rights; NotificationHubSettings puts the first two into its
 * connection string.
 */
namespace Evnotor.Mobile.CoreStandard.Models
{
    public class Credentials
    {
        public string KeyName { get; set; }
        public string Key { get; set; }
        public int AccessRights { get; set; }
    }
}
