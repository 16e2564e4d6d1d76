// Stand-in for Xamarin.Forms.Platform.Android (platform services): the headless Android platform under Xamarin.Forms — main-loop dispatch and timers, animation ticker, sizes, device info, system resources, app properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Log = Android.Util.Log;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Handler _handler = new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// Always Light here, whereas Xamarin.Forms on Android reads the theme from the device's UI
        /// mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            _handler.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new AndroidTicker(_handler);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty))).ToLowerInvariant();
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Title:
                    return 24;
                default:
                    return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            // Always Color.Default here, whereas Xamarin.Forms on Android maps the name to an
            // Android system color.
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warn("HTTP", $"Could not retrieve {uri}, status code {response.StatusCode}");
                return null;
            }

            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new DeviceStorageFile(Path.Combine(Log.DataDirectory, "isolated"));
        }

        public void OpenUriAction(Uri uri)
        {
            // Only logs and prints the URI, whereas Xamarin.Forms on Android starts a view
            // activity for it.
            Log.Info("ActivityManager", "START act=android.intent.action.VIEW dat=" + uri);
            Console.WriteLine("[open] " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var delay = (long)Math.Max(0, interval.TotalMilliseconds);
            void Tick()
            {
                if (callback())
                {
                    _handler.PostDelayed(Tick, delay);
                }
            }

            _handler.PostDelayed(Tick, delay);
        }

        public void QuitApplication()
        {
            HeadlessPlatform.Activity?.Finish();
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Estimates the size instead of measuring a native view. A Label gets 8 per character
            // (at least one), anything else gets 100, and the width is clipped to a finite
            // constraint; the height is always 40. For example, "Hello" under a 30 constraint
            // gives 5 × 8 = 40, clipped to 30, so the request is 30×40.
            var width = view is Label label ? Math.Max(1, (label.Text ?? string.Empty).Length) * 8.0 : 100.0;
            if (!double.IsInfinity(widthConstraint) && widthConstraint >= 0)
            {
                width = Math.Min(width, widthConstraint);
            }

            return new SizeRequest(new Size(width, 40), new Size(Math.Min(width, 40), 40));
        }
    }

    internal sealed class AndroidTicker : Ticker
    {
        private readonly Handler _handler;
        private int _generation;

        public AndroidTicker(Handler handler)
        {
            _handler = handler;
        }

        protected override void EnableTimer()
        {
            var generation = Interlocked.Increment(ref _generation);
            void Frame()
            {
                if (generation != Volatile.Read(ref _generation))
                {
                    return;
                }

                SendSignals();
                if (generation == Volatile.Read(ref _generation))
                {
                    _handler.PostDelayed(Frame, 16);
                }
            }

            _handler.PostDelayed(Frame, 16);
        }

        protected override void DisableTimer()
        {
            Interlocked.Increment(ref _generation);
        }
    }

    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// Screen sizes, scale and portrait orientation are fixed and never change, whereas
        /// Xamarin.Forms on Android reads them from the display.
        /// </summary>
        public AndroidDeviceInfo()
        {
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    internal sealed class AndroidSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            // Uses fixed font sizes only, whereas Xamarin.Forms on Android builds these styles
            // from Android text appearances.
            var resources = new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = LabelStyle(24),
                [Device.Styles.SubtitleStyleKey] = LabelStyle(16),
                [Device.Styles.BodyStyleKey] = LabelStyle(16),
                [Device.Styles.CaptionStyleKey] = LabelStyle(12),
                [Device.Styles.ListItemTextStyleKey] = LabelStyle(16),
                [Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14)
            };
            return resources;
        }

        private static Style LabelStyle(double fontSize)
        {
            var style = new Style(typeof(Label));
            style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = fontSize });
            return style;
        }
    }

    internal sealed class AndroidDeserializer : IDeserializer
    {
        private static readonly object Gate = new object();

        private static string PropertiesPath => Path.Combine(Log.DataDirectory, "app-properties.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> result = new Dictionary<string, object>();
            lock (Gate)
            {
                if (File.Exists(PropertiesPath))
                {
                    using (var doc = JsonDocument.Parse(File.ReadAllText(PropertiesPath)))
                    {
                        foreach (var property in doc.RootElement.EnumerateObject())
                        {
                            result[property.Name] = Read(property.Value);
                        }
                    }
                }
            }

            return Task.FromResult(result);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (Gate)
            {
                File.WriteAllText(PropertiesPath, JsonSerializer.Serialize(properties));
            }

            return Task.CompletedTask;
        }

        private static object Read(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    // Any whole number comes back as a long and any other number as a double, so a
                    // stored int does not return as an int. Arrays and objects come back as their
                    // raw JSON text, unlike Xamarin.Forms' own property store, which restores the
                    // stored types.
                    return value.TryGetInt64(out var whole) ? whole : (object)value.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                default:
                    return value.GetRawText();
            }
        }
    }

    internal sealed class DeviceStorageFile : IIsolatedStorageFile
    {
        private readonly string _root;

        public DeviceStorageFile(string root)
        {
            _root = Directory.CreateDirectory(root).FullName;
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(Full(path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(Full(path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path)), TimeSpan.Zero));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }

        private string Full(string path)
        {
            return Path.Combine(_root, path.TrimStart('/', '\\'));
        }
    }
}
