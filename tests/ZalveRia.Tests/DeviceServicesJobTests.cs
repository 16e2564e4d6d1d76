/*
 * End-to-end tests that drive a running app through the PhoneJobs base. Phone.Send issues text
 * commands such as taps, typing, waits and network switches, and WaitFor and Screen read back what
 * is shown. Results are checked in three places: the day's log file under DataDirectory, the file
 * list the farm server reports for a device over HTTP, and the lines the app prints for analytics.
 * Until polls any such condition every 100 ms and fails once Patience runs out.
 * DeviceServicesRuleTests calls the locale mapping directly, without the phone.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Prism;
using Prism.Ioc;
using Xunit;
using ZalveRia.Common;
using ZalveRia.Droid.Providers;
using ZalveRia.Services;

namespace ZalveRia.Tests
{
    public class DeviceServicesJobTests : PhoneJobs
    {
        /// <summary>
        /// Formatted with the invariant culture so it matches the log file name, which is the date
        /// in year-month-day form.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private string Logs => Path.Combine(DataDirectory, "files", "logs");

        private string LogText()
        {
            // FileShare.ReadWrite lets the test open the log while the app may still hold it open
            // for writing. A read-only share would conflict with that writer.
            using (var reader = new StreamReader(new FileStream(Path.Combine(Logs, Today + ".log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private static string[] Blobs(string device)
        {
            using (var http = new HttpClient())
            {
                // FARM_URL overrides the default local server. The path ends with the device ID,
                // and the reply is a JSON array of uploaded file names.
                var url = (Environment.GetEnvironmentVariable("FARM_URL") ?? "http://127.0.0.1:5080") + "/files/application/6/storage/files/" + device;
                return JsonSerializer.Deserialize<string[]>(http.GetStringAsync(url).Result);
            }
        }

        private static void Until(Func<bool> condition, string what)
        {
            // The condition is checked at least once. The assertion fails only when the deadline
            // has passed and the condition is still false.
            var end = DateTime.Now + Patience;
            while (!condition())
            {
                Assert.True(DateTime.Now < end, what);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void Log_file_of_the_day_carries_version_farm_device_category_and_event_id()
        {
            SignIn();

            // After sign-in the logs folder holds exactly one file, named for today.
            Assert.Equal(new[] { Today + ".log" }, Directory.GetFiles(Logs).Select(Path.GetFileName));
            var text = LogText();
            // The device ID is read from the log text and reused in the pattern below.
            var device = Regex.Match(text, @"Device ID: (\w+)\|").Groups[1].Value;
            Assert.NotEmpty(device);
            // Each log line is pipe-separated: level, app name with version, a fixed 2107 field,
            // device ID, category, a 200 field, then the message.
            Assert.Matches($@"\|TRACE\|ZalveRia 1\.0\.0\|2107\|{device}\|HTTP Service\|200\|GET INITIATED \S+/animals", text);
        }

        [Fact]
        public void Device_id_dialog_cancel_uploads_nothing_send_logs_uploads_all_and_timed_upload_skips_today()
        {
            SignIn();
            // Plants an old-dated log that only an upload should remove.
            File.WriteAllText(Path.Combine(Logs, "2020-01-01.log"), "old\n");

            var dialog = Phone.Send("tap Device ID");
            Assert.Contains("Version: 1.0.0", dialog);
            Assert.Contains("Logged-in as: farmer@Production", dialog);
            var device = Regex.Match(dialog, @"Device ID: (\w+)").Groups[1].Value;
            Assert.NotEmpty(device);
            // Cancel must neither upload nor delete anything.
            Phone.Send("answer Cancel");
            Assert.Empty(Blobs(device));
            Assert.True(File.Exists(Path.Combine(Logs, "2020-01-01.log")));

            // 43200 seconds is the 12 hours named in the failure message, after which the timed
            // upload runs.
            Phone.Send("wait 43200");
            Until(() => !File.Exists(Path.Combine(Logs, "2020-01-01.log")), "the 12-hour upload did not remove the old file");
            // The timed upload sends only the old file and removes it from the device; today's
            // file is skipped. The blob name joins the version, the 2107 field, the device ID and
            // the date.
            Assert.Equal(new[] { $"1.0.0_2107_{device}_2020-01-01.log" }, Blobs(device));

            File.WriteAllText(Path.Combine(Logs, "2020-01-02.log"), "old\n");
            Phone.Send("tap Device ID");
            Phone.Send("answer Send logs");
            // Send logs uploads everything: the earlier blob plus the new old file and today's
            // file make 3.
            Until(() => Blobs(device).Length == 3, "send logs did not upload every file");
            Assert.Contains($"1.0.0_2107_{device}_2020-01-02.log", Blobs(device));
            Assert.Contains($"1.0.0_2107_{device}_{Today}.log", Blobs(device));
            // The uploaded old file is removed, but today's file stays on the device.
            Until(() => !File.Exists(Path.Combine(Logs, "2020-01-02.log")), "send logs did not remove the old file");
            Assert.True(File.Exists(Path.Combine(Logs, Today + ".log")));
        }

        [Fact]
        public void Analytics_start_after_sign_in_in_its_environment_and_show_events_and_errors()
        {
            Phone.Launch();
            Phone.WaitFor("LoginPage", Patience);
            Phone.Send("type AccountEntry farmer@qa");
            Phone.Send("type PasswordEntry farm123");
            // Analytics must not start before sign-in.
            Assert.DoesNotContain(Phone.Printed, l => l.StartsWith("[analytics] started"));

            Phone.Send("tap Sign in");
            Phone.WaitFor("MainPage", Patience);
            Phone.Send("type SearchEntry 1001");
            Phone.Send("tap Search");
            // Waits for the animal card, which shows the DIM label.
            Phone.WaitFor(" DIM", Patience);
            Phone.Send("tap Add to My List");
            Phone.Send("back");
            Phone.Send("tab Lists");
            Phone.Send("tap Animals for insemination");
            Phone.Send("back");
            Phone.Send("tab Search");
            Phone.Send("tap Log out");
            Phone.Send("answer Yes");
            Phone.Send("tap Forgot password");
            Phone.Send("type ForgotAccountEntry nobody");
            Phone.Send("tap Send");
            Phone.Send("answer OK");

            // Keeps only the analytics lines, in printed order, so index 0 is the first one
            // printed.
            var printed = Phone.Printed.Where(l => l.StartsWith("[analytics]")).ToList();
            Assert.Equal("[analytics] started: Analytics, Crashes", printed[0]);
            // The app name records the environment of the signed-in account, here QA.
            Assert.Contains("AnalyticsAppName = ZalveRia-QA-AndroidXamarin", LogText());
            // Each expected line must appear somewhere, in any order. The failed forgot-password
            // request for an unknown user is reported with its reason.
            foreach (var line in new[] { "event Login: ActionStatus=Success", "event MainSearch: ActionStatus=Success", "event AnimalCard: ActionStatus=Success",
                "event MyList: ActionStatus=Success, Action=Add", "event InseminationList: ActionStatus=Success", "event Logout: ActionStatus=Success",
                "error HttpRequestException", "event ForgotPassword: ActionStatus=Failure-UserNameNotFound" })
            {
                Assert.Contains(printed, l => l.StartsWith("[analytics] " + line));
            }
        }

        /// <summary>
        /// NoInlining keeps the task local inside this method. Once the method returns, nothing
        /// references the faulted task, so the collector can finalize it; that is when .NET raises
        /// TaskScheduler.UnobservedTaskException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FaultUnobserved()
        {
            // Waiting on the wait handle lets the task fail without observing it; Wait or Result
            // would rethrow and mark the exception as observed.
            var task = Task.Run(() => throw new InvalidOperationException("task fault"));
            ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
        }

        [Fact]
        public void Unobserved_task_and_main_loop_exceptions_are_logged_as_fatal()
        {
            Phone.Launch();
            Phone.WaitFor("LoginPage", Patience);

            FaultUnobserved();
            Until(() =>
            {
                // Each poll forces a collection and runs pending finalizers so the faulted task
                // gets finalized.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return LogText().Contains("(task fault)");
            }, "the unobserved task fault was not logged");
            // The fault is logged as FATAL under the UnHandled category, with the exception
            // message in parentheses.
            Assert.Matches(@"\|FATAL\|ZalveRia 1\.0\.0\|\d+\|\w+\|UnHandled\|200\|[^\n]*\(task fault\)", LogText());

            // Throws on the UI thread through Xamarin.Forms. The app must stop, show the stopped
            // screen and log a FATAL line.
            global::Xamarin.Forms.Device.BeginInvokeOnMainThread(() => throw new InvalidOperationException("main loop fault"));
            Until(() => !Phone.IsRunning, "the main loop fault did not stop the app");
            Assert.Contains("*** ZalveRia has stopped ***", Phone.Screen());
            Assert.Matches(@"\|FATAL\|ZalveRia 1\.0\.0\|\d+\|\w+\|UnHandled\|200\|main loop fault", LogText());
        }

        [Fact]
        public void Network_back_on_or_a_search_reloads_a_missing_herd()
        {
            SignIn();
            // Resolved from the Prism container so the test can empty the herd directly.
            var animals = PrismApplicationBase.Current.Container.Resolve<AnimalService>();
            // Loaded means the service has animals and the screen shows no busy indicator.
            Func<bool> loaded = () => animals.HasAnimals && !Phone.Send("screen").Contains("<busy>");
            Until(loaded, "the herd did not load after sign-in");

            // With the herd emptied, switching the network off and on must load it again.
            animals.ActiveAnimals.Clear();
            Phone.Send("network off");
            Phone.Send("network on");
            Until(loaded, "network on did not reload the herd");
            Phone.Send("type SearchEntry 1001");
            Phone.WaitFor("1. 1001 | Group 1 | Milk", Patience);

            // Emptying the herd again and then searching must also reload it. The
            // unreachable-server message appears first, and the result appears after it is
            // dismissed.
            animals.ActiveAnimals.Clear();
            Phone.Send("type SearchEntry 1002");
            Phone.WaitFor("The farm server could not be reached.", Patience);
            Phone.Send("answer OK");
            Phone.WaitFor("1. 1002 | Group 1 | Milk", Patience);
        }

        [Fact]
        public void Hebrew_device_shows_card_dates_day_first()
        {
            // iw_IL is the old Java code for Hebrew. The finally block clears it so later tests
            // use the default locale.
            Environment.SetEnvironmentVariable("DEVICE_LOCALE", "iw_IL");
            try
            {
                SignIn();
                Phone.Send("type SearchEntry 1011");
                Phone.Send("tap Search");
                // The date has a two-digit day, month and year, with the day first.
                var due = Regex.Match(Phone.WaitFor("Calving due", Patience), @"Calving due (\d\d/\d\d/\d\d)\b");
                Assert.True(due.Success, Phone.Screen());
                // Expects the due date of animal 1011 to fall between today and three days ahead.
                Assert.InRange(DateTime.ParseExact(due.Groups[1].Value, "dd/MM/yy", CultureInfo.InvariantCulture), DateTime.Today, DateTime.Today.AddDays(3));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_LOCALE", null);
            }
        }
    }

    public class DeviceServicesRuleTests
    {
        [Fact]
        public void Locale_provider_maps_old_java_codes_and_falls_back_to_english()
        {
            try
            {
                // Old Java codes map to current names (in to id, iw to he), and the script suffix
                // "#Hans" is dropped. An unknown locale falls back to neutral English, "en".
                foreach (var (java, culture) in new[] { ("in_ID", "id-ID"), ("iw_IL", "he-IL"), ("zh_CN_#Hans", "zh-CN"), ("zz_ZZ", "en") })
                {
                    Environment.SetEnvironmentVariable("DEVICE_LOCALE", java);
                    Assert.Equal(culture, new AndroidLocaleProvider().DeviceCultureInfo.Name);
                }

                // The old code ji maps to yi, and a blank code gives null.
                Assert.Equal("yi", CultureInfoMap.GetLocaleCode("ji"));
                Assert.Null(CultureInfoMap.GetLocaleCode(" "));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_LOCALE", null);
            }
        }
    }
}
