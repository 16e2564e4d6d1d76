/*
 * Sends login and forgot-password requests through HttpService as JSON POSTs and returns the
 * parsed replies. Login goes to the authorization base URL, while ForgotPassword goes to the farms
 * base URL. Neither method catches errors, so HTTP and parse failures reach the caller after
 * HttpService has logged them.
 */
using System;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Helpers;
using Evnotor.Mobile.CoreStandard.Models;
using Evnotor.Mobile.CoreStandard.Models.Login;
using Evnotor.Mobile.CoreStandard.Models.Password;
using Evnotor.Mobile.CoreStandard.Providers;

namespace Evnotor.Mobile.CoreStandard.Services
{
    public class LoginNetworkService
    {
        protected readonly HttpService _httpService;
        protected readonly ILoggerProvider _loggingService;

        public LoginNetworkService(HttpService httpService, ILoggerProvider loggingService)
        {
            try
            {
                _httpService = httpService;
                _loggingService = loggingService;
            }
            catch (Exception e)
            {
                _loggingService?.ReportFatal("Local Services", e);
            }
        }

        /// <summary>
        /// Posts username, password and application id to "login" and parses a UserIdentity. The
        /// password is sent as given, but HttpService masks it in its request log because the
        /// serialized property name contains "password".
        /// </summary>
        public async Task<UserIdentity> Login(string username, string password, int applicationID)
        {
            _loggingService?.ReportDebug("Local Services", $"Call to Login with user name:{username}");

            var toSend = new LoginRequest()
            {
                Username = username,
                Password = password,
                ApplicationId = applicationID
            };
            var resultsToReturn = await _httpService.Post<LoginRequest, UserIdentity>(DeployParameters.Instance.EvnotorAuthorizationBaseUrl,
                    "login", toSend)
                .ConfigureAwait(false);
            _loggingService?.ReportVerbose("Local Services", $"Results for login with user name:{username} = {resultsToReturn}");
            return resultsToReturn;
        }

        /// <summary>
        /// Posts the user name to "password/forgot" and reads the reply body as a JSON boolean. A
        /// non-success status throws instead of returning false.
        /// </summary>
        public async Task<bool> ForgotPassword(string userName)
        {
            _loggingService?.ReportVerbose("Local Services", $"Call to forgot password with user name:{userName}");

            var passwordModel = new PasswordRequest
            {
                UserName = userName
            };

            var result =
                await _httpService.Post<PasswordRequest, bool>(DeployParameters.Instance.EvnotorFarmsBaseUrl, "password/forgot",
                        passwordModel) .ConfigureAwait(false);

            _loggingService?.ReportVerbose("Local Services", $"Results for forgot password with user name:{userName} = {result}");
            return result;
        }
    }
}
