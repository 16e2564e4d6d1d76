using System;
using System.Diagnostics;
using Xunit;

namespace ZalveRia.Tests
{
    public class StartJobTests : PhoneJobs
    {
        [Fact]
        public void Start_shows_splash_with_version_then_login_page_after_three_seconds()
        {
            var clock = Stopwatch.StartNew();
            var splash = Phone.Launch();

            Assert.Contains("SplashPage", splash);
            Assert.Contains("Version 1.0.0", splash);
            var login = Phone.WaitFor("LoginPage", Patience);
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(3));
            Assert.Contains("[AccountEntry: ]", login);
            Assert.Contains("(Sign in)", login);
            Assert.Contains("(Forgot password)", login);
        }
    }
}
