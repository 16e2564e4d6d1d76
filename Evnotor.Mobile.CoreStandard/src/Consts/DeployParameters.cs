/*
 * Chooses which backend the app talks to from a suffix on the user name entered at login, and
 * holds the base addresses for authorization, farm data and cloud storage. One lazily created
 * instance carries this state. Its constructor applies the EVNOTOR_SERVER_URL override on top of
 * the development defaults. Init strips a recognized suffix, sets Environment and calls UpdateUrl,
 * which writes that environment's three addresses and then reapplies the override, so a set
 * variable overrides every environment.
 */
using Evnotor.Mobile.CoreStandard.Enums;
using System;

namespace Evnotor.Mobile.CoreStandard.Consts
{
    public class DeployParameters
    {
        /// <summary>
        /// Init compares these against the lowercased user name, so a suffix matches in any casing.
        /// </summary>
        public const string Dev = "@dev";
        public const string QA = "@qa";
        public const string Int = "@int";
        public const string Alpha = "@alpha";
        public const string Beta = "@beta";
        public const string Pro = "@pro"; 

        private static DeployParameters _instance;
        /// <summary>
        /// The instance is built on first access, and every caller shares it, so the values written
        /// by Init are seen everywhere.
        /// </summary>
        public static DeployParameters Instance => _instance ?? (_instance = new DeployParameters());

        /// <summary>
        /// Only Init sets this, and each of its paths does, choosing Production when no suffix
        /// matches.
        /// </summary>
        public TargetEnvironment Environment { get; private set; }
        /// <summary>
        /// Until Init runs, these hold the development addresses, or EVNOTOR_SERVER_URL's when it is set.
        /// </summary>
        public string EvnotorAuthorizationBaseUrl = "https://service-development.example/auth/";
        public string EvnotorFarmsBaseUrl = "https://service-development.example/";
        public string EvnotorCloudStorageBaseUrl = "https://files-development.example/";

        private DeployParameters()
        {           
            ApplyServerUrl();
        }

        public string Init(string userName)
        {

            // A null user name leaves str null, so every check below fails, Production is chosen
            // and null is returned.
            string str = userName?.ToLower();

            // The length test stops a name that is only a suffix, such as "@qa", from being
            // stripped to an empty string; it matches no branch and ends as Production, unchanged.
            // For "Jane@QA", str is "jane@qa", which matches, and Remove(7 - 3) returns "Jane".
            if (str?.EndsWith(QA) == true && str?.Length != QA.Length)
            {
                Environment = TargetEnvironment.QA;
                UpdateUrl();
                // The suffix is removed from the original userName, so the returned name keeps its
                // casing.
                return userName?.Remove(userName.Length - QA.Length);
            }

            if (str?.EndsWith(Alpha) == true && str?.Length != Alpha.Length)
            {
                Environment = TargetEnvironment.Alpha;
                UpdateUrl();
                return userName?.Remove(userName.Length - Alpha.Length);
            }

            if (str?.EndsWith(Beta) == true && str?.Length != Beta.Length)
            {
                Environment = TargetEnvironment.Beta;
                UpdateUrl();
                return userName?.Remove(userName.Length - Beta.Length);
            }

            if (str?.EndsWith(Int) == true && str?.Length != Int.Length)
            {
                Environment = TargetEnvironment.Integration;
                UpdateUrl();
                return userName?.Remove(userName.Length - Int.Length);
            }

            if (str?.EndsWith(Dev) == true && str?.Length != Dev.Length)
            {
                Environment = TargetEnvironment.Development;
                UpdateUrl();
                return userName?.Remove(userName.Length - Dev.Length);
            }

            if (str?.EndsWith(Pro) == true && str?.Length != Pro.Length)
            {
                Environment = TargetEnvironment.Production;
                UpdateUrl();
                return userName?.Remove(userName.Length - Pro.Length);
            }

            // With no recognized suffix the name is returned as given.
            Environment = TargetEnvironment.Production;
            UpdateUrl();
            return userName;
        }

        void UpdateUrl()
        {
            // Any enum value not listed falls to the default branch and gets the development
            // addresses.
            switch (Environment)
            {
                case TargetEnvironment.Alpha:
                    EvnotorAuthorizationBaseUrl = "https://service-alpha.example/auth/";
                    EvnotorFarmsBaseUrl = "https://service-alpha.example/";
                    EvnotorCloudStorageBaseUrl = "https://files-alpha.example/";
                    break;
                case TargetEnvironment.Beta:
                    EvnotorAuthorizationBaseUrl = "https://service-beta.example/auth/";
                    EvnotorFarmsBaseUrl = "https://service-beta.example/";
                    EvnotorCloudStorageBaseUrl = "https://files-beta.example/";
                    break;
                case TargetEnvironment.Development:
                    EvnotorAuthorizationBaseUrl = "https://service-development.example/auth/";
                    EvnotorFarmsBaseUrl = "https://service-development.example/";
                    EvnotorCloudStorageBaseUrl = "https://files-development.example/";
                    break;
                case TargetEnvironment.QA:
                    EvnotorAuthorizationBaseUrl = "https://service-qa.example/auth/";
                    EvnotorFarmsBaseUrl = "https://service-qa.example/";
                    EvnotorCloudStorageBaseUrl = "https://files-qa.example/";
                    break;
                case TargetEnvironment.Production:
                    EvnotorAuthorizationBaseUrl = "https://service.example/auth/";
                    EvnotorFarmsBaseUrl = "https://service.example/";
                    EvnotorCloudStorageBaseUrl = "https://files.example/";
                    break;
                case TargetEnvironment.Integration:
                    EvnotorAuthorizationBaseUrl = "https://service-Integration.example/auth/";
                    EvnotorFarmsBaseUrl = "https://service-Integration.example/";
                    EvnotorCloudStorageBaseUrl = "https://files-integration.example/";
                    break;
                default:
                    EvnotorAuthorizationBaseUrl = "https://service-development.example/auth/";
                    EvnotorFarmsBaseUrl = "https://service-development.example/";
                    EvnotorCloudStorageBaseUrl = "https://files-development.example/";
                    break;
            }

            // Runs after the switch, so a set server variable replaces whatever the switch
            // assigned.
            ApplyServerUrl();
        }

        void ApplyServerUrl()
        {
            // The variable is read again on each call, so a change is picked up at the next Init.
            var serverUrl = System.Environment.GetEnvironmentVariable("EVNOTOR_SERVER_URL");
            if (!string.IsNullOrEmpty(serverUrl))
            {
                EvnotorAuthorizationBaseUrl = serverUrl + "auth/";
                EvnotorFarmsBaseUrl = serverUrl;
                EvnotorCloudStorageBaseUrl = serverUrl + "files/";
            }
        }
    }
}
