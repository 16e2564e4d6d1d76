/*
 * Holds a user name, a password and a numeric application id.
 */
namespace Evnotor.Mobile.CoreStandard.Models.Login
{
    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public int ApplicationId { get; set; }
    }
}
