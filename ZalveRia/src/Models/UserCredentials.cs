/*
 * Sign-in data: user name, password, farm code, display name and target environment.
 */
using Evnotor.Mobile.CoreStandard.Enums;

namespace ZalveRia.Models
{
    public class UserCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public int FarmCode { get; set; }

        public string DisplayName { get; set; }

        public TargetEnvironment Environment { get; set; }
    }
}
