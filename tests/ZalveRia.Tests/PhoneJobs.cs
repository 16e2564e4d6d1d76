using System;
using System.IO;
using System.Threading;
using Device;
using Prism;
using Prism.Ioc;
using ZalveRia.Services;

namespace ZalveRia.Tests
{
    /// <summary>
    /// Starts the phone in-process against the farm server that .ci/run starts (FARM_URL, default http://127.0.0.1:5080),
    /// each time with a new device storage folder.
    /// </summary>
    public abstract class PhoneJobs : IDisposable
    {
        protected static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        protected PhoneJobs()
        {
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", (Environment.GetEnvironmentVariable("FARM_URL") ?? "http://127.0.0.1:5080") + "/");
            DataDirectory = Path.Combine(Path.GetTempPath(), "zr-phone-" + Guid.NewGuid().ToString("N"));
            Phone = new Phone(DataDirectory);
        }

        protected string DataDirectory { get; }

        protected Phone Phone { get; private set; }

        protected string Restart()
        {
            Phone.Quit();
            Phone = new Phone(DataDirectory);
            return Phone.Launch();
        }

        /// <summary>
        /// Signs in and returns the main page once the herd and the farm's settings have loaded.
        /// </summary>
        protected string SignIn(string account = "farmer", string password = "farm123")
        {
            Phone.Launch();
            Phone.WaitFor("LoginPage", Patience);
            Phone.Send($"type AccountEntry {account}");
            Phone.Send($"type PasswordEntry {password}");
            Phone.Send("tap Sign in");
            Phone.WaitFor("MainPage", Patience);
            var animals = PrismApplicationBase.Current.Container.Resolve<AnimalService>();
            var until = DateTime.Now + Patience;
            while ((animals.Settings == null || !animals.HasAnimals) && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            return Idle();
        }

        /// <summary>
        /// Returns the screen once the page no longer shows itself busy (e.g. a list still loading).
        /// </summary>
        protected string Idle()
        {
            var until = DateTime.Now + Patience;
            var screen = Phone.Screen();
            while (screen.Contains("<busy>") && DateTime.Now < until)
            {
                Thread.Sleep(100);
                screen = Phone.Screen();
            }
            return screen;
        }

        public void Dispose()
        {
            Phone.Dispose();
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", null);
            Directory.Delete(DataDirectory, true);
        }
    }
}
