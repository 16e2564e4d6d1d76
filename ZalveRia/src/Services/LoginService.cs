/*
 * Signs the user in to the back end, keeps the stored credentials up to date and renews the
 * session on a timer. TryAutoLogin reads the saved credentials, appends the environment's short
 * string to the user name and hands off to TryLogin. TryLogin calls LoginNetworkService and, when
 * the identity is authenticated, saves the credentials and Service Bus settings, then starts an
 * 11-hour one-shot timer. When that timer fires, it sets LoginRenewRequired and calls TryAutoLogin
 * again, which on success clears the flag and starts the next timer. Logout publishes LogoutEvent
 * and then clears local storage.
 */
using System;
using System.Threading.Tasks;
using Prism.Events;
using Xamarin.Forms;
using ZalveRia.Events;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Extensions;
using Evnotor.Mobile.CoreStandard.Services;
using ZalveRia.Models;

namespace ZalveRia.Services
{
    public class LoginService
    {
        /// <summary>
        /// True from the moment a renewal timer fires until the next successful TryLogin; a failed
        /// renewal leaves it set.
        /// </summary>
        public bool LoginRenewRequired { get; private set; } = false;

        private readonly IEventAggregator _eventAggregator;
        private readonly LocalService _localService;
        private readonly LoggingService _loggingService;
        private readonly LoginNetworkService _loginNetworkService;
        
        public LoginService(IEventAggregator eventAggregator, LoggingService loggerProvider,
            LocalService localService, LoginNetworkService loginNetworkService)
        {
            _eventAggregator = eventAggregator;
            _loggingService = loggerProvider;
            _localService = localService;
            _loginNetworkService = loginNetworkService;
        }

        /// <summary>
        /// Returns false when there is no local service or when the stored user name or password is
        /// missing or whitespace. Other errors are logged and rethrown.
        /// </summary>
        public async Task<bool> TryAutoLogin()
        {
            _loggingService?.ReportVerbose("Business Logic", "Request to TryAutoLogin");

            try
            {
                if (_localService == null)
                    return false;

                _loggingService?.ReportVerbose("Business Logic", "Trying to get user credentials from the settings local service");

                // Credentials come from the static LocalService.UserCredentials. The injected
                // instance is only checked for null above.
                var userCredentials = LocalService.UserCredentials;

                var ucUserName = userCredentials == null ? "empty" : $"{userCredentials.UserName}";

                _loggingService?.ReportVerbose("Business Logic", "User credentials user name is: " + ucUserName);

                var userName = userCredentials?.UserName;
                var password = userCredentials?.Password;

                if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
                    return false;

                // The environment's short string is appended to the user name with no separator.
                // TryLogin then passes the combined name through DeployParameters.Instance.Init,
                // and the result is what gets sent and stored.
                return await TryLogin(userName + userCredentials.Environment.ToShortString(), password);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Business Logic", e);

                throw;
            }
        }

        /// <summary>
        /// Returns true only when the network login yields an authenticated identity and a local
        /// service is present. A null identity returns false; an unauthenticated identity or a
        /// network failure is logged and rethrown.
        /// </summary>
        public async Task<bool> TryLogin(string userName, string pw)
        {
            _loggingService?.ReportVerbose("Login", "Attempt to login with user name:" + userName);

            if (_loginNetworkService == null)
            {
                _loggingService?.ReportError("Login", "Unable to retrieve LoginNetworkService.");

                return false;
            }

            try
            {
                if (_loginNetworkService != null)
                {
                    // Trimming happens before Init, so leading or trailing spaces in either field
                    // never reach the server or the stored credentials.
                    userName = userName?.Trim();
                    pw = pw?.Trim();

                    userName = DeployParameters.Instance.Init(userName);

                    var userIdentity = await _loginNetworkService.Login(userName, pw, (int)DeviceType.MyPhone);

                    if (userIdentity != null)
                    {
                        if (!userIdentity.IsAuthenticated)
                            throw new Exception($"User Identity is not authenticated. Details:{userIdentity}");

                        if (_localService != null)
                        {
                            // The stored user name is the value returned by Init, and the
                            // environment is read from DeployParameters.Instance after Init. A
                            // later TryAutoLogin rebuilds its login name from these stored values.
                            _localService.UpdateUserCredentials(new UserCredentials {UserName = userName, 
                                Password = pw, FarmCode = userIdentity.FarmCode, DisplayName = userIdentity.DisplayName,
                                Environment = DeployParameters.Instance.Environment});

                            _localService.UpdateServicebusSettings(userIdentity.ServiceBusSettings);

                            LoginRenewRequired = false;

                            // Every successful login, including one started by the timer, starts a
                            // new timer, which keeps the renewal repeating every 11 hours.
                            StartLoginTimer();

                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Login", e);

                throw;
            }

            return false;
        }

        private void StartLoginTimer()
        {
            _loggingService?.ReportDebug("Login", "LoginTimer started");

            // The callback starts the login on Task.Run without awaiting it, so the timer callback
            // returns at once. Errors from the login are caught by the inner handler; the outer
            // catch only covers starting the task.
            Device.StartTimer(TimeSpan.FromHours(11), () =>
            {
                _loggingService?.ReportDebug("Login", "LoginTimer fired");

                try
                {
                    Task.Run(async () =>
                        {
                            LoginRenewRequired = true;

                            try
                            {
                                if (await TryAutoLogin())
                                    _loggingService?.ReportDebug("Login", "LoginTimer: TryAutoLogin succeed!");
                                else
                                    _loggingService?.ReportWarning("Login", "LoginTimer TryAutoLogin failed!");
                            }
                            catch (Exception exception)
                            {
                                _loggingService?.ReportError("Login", "LoginTimer fired error: " + exception.Message);
                            }
                        });
                }
                catch (Exception e)
                {
                    _loggingService?.ReportError("Login", "LoginTimer fired error: " + e.Message);
                }

                // Returning false stops the timer, so each timer fires once.
                return false;
            });
        }

        /// <summary>
        /// LogoutEvent is published before local storage is reset.
        /// </summary>
        public void Logout()
        {
            _loggingService?.ReportVerbose("Login", "Attempt to log out of this farm");

            _eventAggregator.GetEvent<LogoutEvent>().Publish();

            _localService?.ResetLocalStorage();
        }
    }
}
