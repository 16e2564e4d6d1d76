/*
 * Describes a user by farm code, names and an authentication flag, with nested notification hub
 * and service bus settings.
 */
namespace Evnotor.Mobile.CoreStandard.Models
{
    public class UserIdentity
    {
        public int FarmCode { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public bool IsAuthenticated { get; set; }
        public string DisplayName { get; set; }
        public NotificationHubSettings NotificationHubSettings { get; set; }
        public Servicebussettings ServiceBusSettings { get; set; }
        /// <summary>
        /// Leaves out both settings objects, so their credentials and token never appear in this
        /// text.
        /// </summary>
        public override string ToString()
        {
            return $"Farm Code:{FarmCode}; User Name:{UserName}; Name:{Name}; Is Authenticated:{IsAuthenticated}; DisplayName:{DisplayName}";
        }

    }
}
