// Stand-in for Xamarin.Essentials on the device stand-in: device state lives in one folder of this machine (DEVICE_DATA_DIR, default under the temp folder).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        internal static string DataDirectory => Environment.GetEnvironmentVariable("DEVICE_DATA_DIR") is string dir && dir.Length > 0
            ? dir
            : Path.Combine(Path.GetTempPath(), "zalveria-device");

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(DataDirectory, "cache")).FullName + Path.DirectorySeparatorChar;

        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(DataDirectory, "files")).FullName;
    }

    /// <summary>
    /// Values are kept as plain-text files named by key in one folder, with no encryption.
    /// Xamarin.Essentials keeps them in the platform's protected key store.
    /// </summary>
    public static class SecureStorage
    {
        private static string PathOf(string key) => Path.Combine(Directory.CreateDirectory(Path.Combine(FileSystem.DataDirectory, "secure-storage")).FullName, key);

        public static Task<string> GetAsync(string key)
        {
            return Task.FromResult(File.Exists(PathOf(key)) ? File.ReadAllText(PathOf(key)) : null);
        }

        public static Task SetAsync(string key, string value)
        {
            // A null value is stored as an empty string in this stub, whereas Xamarin.Essentials
            // throws ArgumentNullException.
            File.WriteAllText(PathOf(key), value ?? string.Empty);
            return Task.CompletedTask;
        }
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>
        /// The device switches its network off and on through this.
        /// </summary>
        public static void SetNetworkAccess(NetworkAccess access)
        {
            if (access == NetworkAccess)
            {
                return;
            }
            NetworkAccess = access;
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access));
        }

        /// <summary>
        /// The device calls this when it starts the app in a new process: the handlers of the app it closed went with that process.
        /// </summary>
        public static void ClearHandlers()
        {
            ConnectivityChanged = null;
        }
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string _name;

        private DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public bool Equals(DevicePlatform other) => _name == other._name;

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => _name?.GetHashCode() ?? 0;

        public override string ToString() => _name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// The platform is always Android in this stub, whatever machine it runs on.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;

        public static string Name => Environment.MachineName;

        public static string Model => "Device stand-in";

        public static string Manufacturer => "Stand-in";

        public static string VersionString => Environment.OSVersion.Version.ToString();

        public static string DeviceType => "Virtual";

        public static string Idiom => "Phone";
    }

    public static class AppInfo
    {
        public static string Name { get; set; } = "ZalveRia";

        public static string VersionString { get; set; } = "1.0.0";

        public static string BuildString { get; set; } = "1";
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }
    }

    public static class Vibration
    {
        public static void Vibrate()
        {
            // Writes a console line in this stub instead of vibrating a device.
            Console.WriteLine("[vibrate]");
        }
    }
}
