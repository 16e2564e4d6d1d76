/*
 * Holds only the user name for a password request.
 */
namespace Evnotor.Mobile.CoreStandard.Models.Password
{
    public class PasswordRequest
    {
        public string UserName { get; set; }
    }
}
