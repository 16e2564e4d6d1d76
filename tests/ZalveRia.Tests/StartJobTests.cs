/*
 * Start-up tests: the splash screen, the delay before the login page, the log entries for the
 * storage lookup made at start, and the collar-tag parser. The tests drive the app through Phone
 * and read its log files from DataDirectory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evnotor.Mobile.CoreStandard.Consts;
using Xunit;

namespace ZalveRia.Tests
{
    public class StartJobTests : PhoneJobs
    {
        [Fact]
        public void Start_shows_splash_with_version_then_login_page_after_three_seconds()
        {
            // A new device starts a new app process, so the library's deploy parameters start anew too.
            typeof(DeployParameters).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The clock starts before Launch, so the measured time includes the whole time the
            // splash screen is shown.
            var clock = Stopwatch.StartNew();
            var splash = Phone.Launch();

            Assert.Contains("SplashPage", splash);
            Assert.Contains("Version 1.0.0", splash);
            var login = Phone.WaitFor("LoginPage", Patience);
            // The login page must not appear sooner than three seconds after launch.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(3));
            Assert.Contains("[AccountEntry: ]", login);
            Assert.Contains("(Sign in)", login);
            Assert.Contains("(Forgot password)", login);
            // The log is read again every 100 ms until it reports the upload search, or until
            // Patience runs out. Single requires exactly one .log file; it throws if there are
            // none or more than one.
            var log = "";
            while (!log.Contains("log files were found for upload") && clock.Elapsed < Patience)
            {
                Thread.Sleep(100);
                log = File.ReadAllText(Directory.GetFiles(Path.Combine(DataDirectory, "files", "logs"), "*.log").Single());
            }
            // The storage URL request must go to the configured server URL, and its result must be
            // logged only as "received".
            Assert.Contains($"GET INITIATED {Environment.GetEnvironmentVariable("EVNOTOR_SERVER_URL")}files//application/6/storage/url", log);
            Assert.DoesNotContain(".example", log);
            Assert.Contains("Results for Get Storage Connection String with applicationID:6: received", log);
            Assert.DoesNotContain("sig=", log);
        }

        [Fact]
        public void NfcParser_accepts_only_collar_tags_of_version_1()
        {
            Phone.Launch();

            // The prefix and tag type are matched without regard to case, as the second case
            // shows. Only the segment after the tag type is returned, so "42_7" gives "42".
            Assert.Equal("20001", Helpers.NfcParser.GetDeviceId("Evnotor_V1_ValderoCollar_20001"));
            Assert.Equal("42", Helpers.NfcParser.GetDeviceId("evnotor_v1_valderocollar_42_7"));
            // A wrong prefix, version or tag type, a missing id, or an empty tag each give an
            // empty string.
            Assert.Equal("", Helpers.NfcParser.GetDeviceId("Other_V1_ValderoCollar_20001"));
            Assert.Equal("", Helpers.NfcParser.GetDeviceId("Evnotor_V2_ValderoCollar_20001"));
            Assert.Equal("", Helpers.NfcParser.GetDeviceId("Evnotor_V1_Wand_20001"));
            Assert.Equal("", Helpers.NfcParser.GetDeviceId("Evnotor_V1_ValderoCollar"));
            Assert.Equal("", Helpers.NfcParser.GetDeviceId(""));
        }
    }
}
