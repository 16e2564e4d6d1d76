/*
 * UI tests for sign-in, sign-in renewal, forgot password and sign-out. Each test sends text
 * commands to Phone and checks the screen text it returns. Several tests set EVNOTOR_SERVER_URL to
 * Refusing so that the app's next server calls get a status that is not 400, 401 or 404. The last
 * test builds the sign-in services directly, without the phone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard.Enums;
using Evnotor.Mobile.CoreStandard.Services;
using Prism.Events;
using Xunit;
using ZalveRia.Models;
using ZalveRia.Services;

namespace ZalveRia.Tests
{
    public class SignInJobTests : PhoneJobs
    {
        // The farm server answers a POST on /animals with 405, so every sign-in or forgot-password call
        // made under this server URL gets a status other than 400, 401 and 404.
        private static readonly string Refusing = (Environment.GetEnvironmentVariable("FARM_URL") ?? "http://127.0.0.1:5080") + "/animals?to=";

        /// <summary>
        /// Launches the app and returns the first screen text that shows LoginPage, waiting up to
        /// Patience for it.
        /// </summary>
        private string LoginPage()
        {
            Phone.Launch();
            return Phone.WaitFor("LoginPage", Patience);
        }

        [Fact]
        public void Sign_in_with_return_keys_after_a_wrong_password_opens_main_page_with_the_herd()
        {
            LoginPage();
            Phone.Send("type AccountEntry farmer");
            // The return key on the account entry moves focus to the password entry, which the
            // screen marks with ">".
            Assert.Contains(">[PasswordEntry: ]", Phone.Send("enter AccountEntry"));
            Phone.Send("type PasswordEntry farm124");

            var wrong = Phone.Send("enter PasswordEntry");
            Assert.Contains("Wrong user name or password.", wrong);
            Assert.Contains("Error code: 401", wrong);
            // Closing the alert must leave the form enabled and not busy, so the second attempt
            // can be typed and sent.
            var again = Phone.Send("answer Close");
            Assert.DoesNotContain("disabled", again);
            Assert.DoesNotContain("<busy>", again);

            Phone.Send("type PasswordEntry farm123");
            var main = Phone.Send("enter PasswordEntry");
            Assert.Contains("tabs: *Search* | Lists", main);
            Assert.Contains("Dana Farmer", main);
            // Typing a number in the search entry filters the herd down to the one matching
            // animal.
            Assert.Contains("1. 1002 | Group 1 | Milk", Phone.Send("type SearchEntry 1002"));
        }

        [Fact]
        public void Stay_signed_in_after_a_restart_and_renew_the_sign_in_after_eleven_hours()
        {
            Assert.Contains("Omer Milker", SignIn("milker@qa", "milk456"));
            Assert.Contains("SplashPage", Restart());
            Assert.Contains("Omer Milker", Phone.WaitFor("MainPage", Patience));

            // The renewal signs in again, so nothing is pending, and sets the next 11-hour timer.
            Phone.Send("wait 39600");
            // Leaving the Search tab and coming back redraws the page. Here it shows the tabs, but
            // once a renewal is pending (at the end of the test) it shows the splash page.
            Phone.Send("tab Lists");
            Assert.Contains("tabs: *Search* | Lists", Phone.Send("tab Search"));

            // That next renewal (set a moment after the first wait) cannot sign in, so it stays pending.
            var farm = Environment.GetEnvironmentVariable("EVNOTOR_SERVER_URL");
            // The current URL is saved so it can be put back before the app signs in again at the
            // end.
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", Refusing);
            // 39610 seconds is 11 hours plus 10 seconds, which reaches the second timer that was
            // set just after the first wait.
            Phone.Send("wait 39610");
            // Log files are opened with FileShare.ReadWrite because the app may still hold them
            // open for writing. Either of the two log lines counts as a failed renewal.
            bool RenewalFailed() => Directory.GetFiles(Path.Combine(DataDirectory, "files", "logs")).Any(f =>
            {
                using var log = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return Regex.IsMatch(log.ReadToEnd(), "LoginTimer (TryAutoLogin failed|fired error)");
            });
            // Polls every 100 ms until the failure line appears or Patience runs out. The
            // assertion after the loop checks one last time.
            var until = DateTime.Now + Patience;
            while (!RenewalFailed() && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Assert.True(RenewalFailed());
            // The real server is put back first, so the splash page shown for the pending renewal
            // can sign in and reach MainPage.
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", farm);
            Phone.Send("tab Lists");
            Assert.Contains("SplashPage", Phone.Send("tab Search"));
            Assert.Contains("Omer Milker", Phone.WaitFor("MainPage", Patience));
        }

        [Fact]
        public void Forgot_password_popup_for_blank_unknown_and_seed_accounts_and_back_key()
        {
            LoginPage();
            Phone.Send("tap Forgot password");
            // Sending with no name shows the not-found alert; answering it goes back to the
            // still-open popup.
            var blank = Phone.Send("tap Send");
            Assert.Contains("The user name was not found.", blank);
            Assert.Contains("== popup PasswordForgotPopup", Phone.Send("answer OK"));
            Phone.Send("type ForgotAccountEntry nobody");

            Assert.Contains("The user name was not found.", Phone.Send("tap Send"));
            Assert.Contains("[ForgotAccountEntry: nobody]", Phone.Send("answer OK"));
            // The back key closes the popup without sending.
            Assert.DoesNotContain("popup", Phone.Send("back"));

            Phone.Send("tap Forgot password");
            Phone.Send("type ForgotAccountEntry milker");
            Assert.Contains("A new password has been sent to you.", Phone.Send("tap Send"));
            var closed = Phone.Send("answer OK");
            Assert.Contains("LoginPage", closed);
            Assert.DoesNotContain("popup", closed);
        }

        [Fact]
        public void Sign_out_cancelled_on_search_tab_keeps_it_confirmed_on_lists_tab_clears_the_sign_in()
        {
            SignIn("vet", "vet789");
            Assert.Contains("Do you want to log out?", Phone.Send("tap Log out"));
            var kept = Phone.Send("answer Cancel");
            Assert.Contains("MainPage", kept);
            Assert.Contains("Dr. Maya Vet", kept);

            Phone.Send("tab Lists");
            Phone.Send("tap Log out");
            Assert.Contains("LoginPage", Phone.Send("answer Yes"));
            Restart();
            Assert.Contains("[AccountEntry: ]", Phone.WaitFor("LoginPage", Patience));
        }

        [Fact]
        public void Login_error_message_by_status()
        {
            LoginPage();
            // With both fields empty the server answers 400, which the app shows as a wrong name
            // or password.
            var noAccount = Phone.Send("tap Sign in");
            Assert.Contains("Wrong user name or password.", noAccount);
            Assert.Contains("Error code: 400", noAccount);
            Phone.Send("answer Close");

            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", Refusing);
            Phone.Send("type AccountEntry farmer");
            Phone.Send("type PasswordEntry farm123");
            Assert.Contains("The farm server could not be reached.", Phone.Send("tap Sign in"));
            Phone.Send("answer Close");

            Phone.Send("network off");
            var offline = Phone.Send("tap Sign in");
            // The network is switched back on before the assertions, so a failed check does not
            // leave the phone offline.
            Phone.Send("network on");
            Assert.Contains("Sign-in failed.", offline);
            Assert.Contains("Error code: 405", offline);
        }

        [Fact]
        public void Forgot_password_alert_for_another_status_and_no_server_call_when_blank()
        {
            LoginPage();
            // The URL is changed before the popup opens, so the Send below gets 405.
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", Refusing);
            Phone.Send("tap Forgot password");
            Phone.Send("type ForgotAccountEntry milker");
            var failed = Phone.Send("tap Send");
            Assert.Contains("The password could not be reset.", failed);
            Assert.Contains("Error code: 405", failed);
            Phone.Send("answer OK");

            // Sent now, a blank name would also get 405.
            Phone.Send("type ForgotAccountEntry");
            Assert.Contains("The user name was not found.", Phone.Send("tap Send"));
        }

        [Fact]
        public async Task TryAutoLogin_signs_in_only_with_a_saved_name_and_password()
        {
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", Refusing);
            // Only the services that sign-in uses are built; null is passed for the dependencies
            // these calls do not need.
            var events = new EventAggregator();
            var local = new LocalService(null, events);
            var login = new LoginService(events, null, local, new LoginNetworkService(new HttpService(null), null));

            // No saved credentials, a name alone, and a password alone must each return false
            // without calling the server.
            foreach (var saved in new[] { null, new UserCredentials { UserName = "farmer" }, new UserCredentials { Password = "farm123" } })
            {
                local.UpdateUserCredentials(saved);
                Assert.False(await login.TryAutoLogin());
            }

            local.UpdateUserCredentials(new UserCredentials { UserName = "farmer", Password = "farm123", Environment = TargetEnvironment.Production });
            // With both name and password saved, TryAutoLogin calls the server. The test expects
            // the 405 from Refusing to come out as an HttpRequestException rather than false.
            await Assert.ThrowsAsync<HttpRequestException>(() => login.TryAutoLogin());
        }
    }
}
