/*
 * Sets up NLog for the app and offers one reporting method per log level, all writing through a
 * single named logger. The constructor hooks NLog's instance factory so that DeviceIDRenderer
 * objects receive the device ID provider. It then loads an NLog.config embedded in the assembly,
 * obtains the logger and writes a device and connectivity summary as the first entries. Each
 * Report method passes the category and event ID to NLog as message parameters and catches any
 * exception by printing its message to the console, so logging errors do not reach callers. The
 * static RegisterTargets binds the layout renderer names and has to run before a configuration
 * using those names is parsed.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using Xamarin.Essentials;
using ZalveRia.Helpers;
using ZalveRia.Services.NLog;
using Evnotor.Mobile.CoreStandard.Helpers;
using Evnotor.Mobile.CoreStandard.Providers;
using global::NLog;
using global::NLog.Config;

namespace ZalveRia.Services
{
    /// <summary>
    /// Implements ILoggerProvider. When _logger is null, every Report method does nothing.
    /// </summary>
    public class LoggingService : ILoggerProvider
    {
        private readonly IDeviceIDProvider _deviceIdProvider;
        private readonly Logger _logger;

        public LoggingService(IDeviceIDProvider deviceIdProvider)
        {
            _deviceIdProvider = deviceIdProvider;

            if (_logger != null)
                return;

            // The previous factory delegate is captured and called for every other type, so only
            // the creation of DeviceIDRenderer changes. Each new LoggingService wraps whatever
            // delegate is current at that moment. The hook is set before the configuration is
            // loaded because NLog creates the renderers while parsing it.
            var createInstance = ConfigurationItemFactory.Default.CreateInstance;
            ConfigurationItemFactory.Default.CreateInstance = type => type == typeof(DeviceIDRenderer) ? new DeviceIDRenderer(_deviceIdProvider) : createInstance(type);

            try
            {
                // The resource is looked up in the assembly of the runtime type. A null stream
                // leaves LogManager.Configuration unchanged. Any read or parse error is only
                // printed, so the logger below is still created.
                using (var stream = EmbeddedResourcesHelper.GetEmbeddedResourceStream(GetType().GetTypeInfo().Assembly, "NLog.config"))
                {
                    if (stream != null)
                    {
                        using (var reader = XmlReader.Create(stream))
                        {
                            LogManager.Configuration = new XmlLoggingConfiguration(reader, "NLog.config");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            // Every Report method and WriteFirstLogRow write through this one named logger.
            _logger = LogManager.GetLogger("Evnotor Logger");

            WriteFirstLogRow();
        }

        /// <summary>
        /// Maps to NLog's Trace level. content is used as the message template, with category and
        /// eventID passed as its two parameters, so 200 is sent as the event ID when the caller
        /// gives none.
        /// </summary>
        public void ReportVerbose(string category, string content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                _logger?.Trace(content, category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same parameter handling as ReportVerbose, at Warn level.
        /// </summary>
        public void ReportWarning(string category, string content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                _logger?.Warn(content, category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same parameter handling as ReportVerbose, at Error level.
        /// </summary>
        public void ReportError(string category, string content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                _logger?.Error(content, category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Turns the exception into its message and stack trace on separate lines; inner exceptions
        /// are not included. A null exception throws inside the try and appears only on the
        /// console.
        /// </summary>
        public void ReportError(string category, Exception content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(content.Message);
                sb.AppendLine(content.StackTrace);

                _logger?.Error(sb.ToString(), category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same parameter handling as ReportVerbose, at Fatal level.
        /// </summary>
        public void ReportFatal(string category, string content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                _logger?.Fatal(content, category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Flattens the exception the same way as the exception overload of ReportError, but logs
        /// it at Fatal level.
        /// </summary>
        public void ReportFatal(string category, Exception content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(content.Message);
                sb.AppendLine(content.StackTrace);

                _logger?.Fatal(sb.ToString(), category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same parameter handling as ReportVerbose, at Info level.
        /// </summary>
        public void ReportInfo(string category, string content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                _logger?.Info(content, category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same parameter handling as ReportVerbose, at Debug level.
        /// </summary>
        public void ReportDebug(string category, string content, int eventID = 200, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                _logger?.Debug(content, category, eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Writes two Info rows under the category "Logger Creator": one line of device and app
        /// details, then the connectivity summary from ConnectivityHelper.
        /// </summary>
        private void WriteFirstLogRow()
        {
            try
            {
                var category = "Logger Creator";

                // A null device ID provider gives an empty ID rather than an exception. A failure
                // while reading any device property is caught below and skips both rows.
                var textrow = "Logger created" + " | Device Info:"
                                              + "Device ID: " + _deviceIdProvider?.LogDeviceID + "| "
                                              + "Device Name: " + DeviceInfo.Name + "| "
                                              + $"Platform: {DeviceInfo.Platform}| "
                                              + "Model: " + DeviceInfo.Model + "| "
                                              + "Manufacturer: " + DeviceInfo.Manufacturer + "| "
                                              + "OS Version: " + DeviceInfo.VersionString + "| "
                                              + $"Device Type: {DeviceInfo.DeviceType}| "
                                              + $"Device Idiom: {DeviceInfo.Idiom}| "
                                              + "App Version: " + AppInfo.VersionString + "| "
                                              + "App Build: " + AppInfo.BuildString
                                              + ".";

                _logger?.Info(textrow, category);
                _logger?.Info(ConnectivityHelper.GetConnectivityString(), category);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Binds the names used in NLog layouts to their renderer types. It is static and separate
        /// from the constructor, so it must be called before a LoggingService is created for a
        /// configuration that uses these names to resolve them.
        /// </summary>
        public static void RegisterTargets()
        {
            ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("RootDirectory", typeof(RootDirectoryRenderer));
            ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("DeviceId", typeof(DeviceIDRenderer));
            ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("Category", typeof(CategoryRenderer));
            ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("EventId", typeof(EventIDRenderer));
            ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("FarmCode", typeof(FarmCodeRenderer));
            ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("AppVersion", typeof(AppVersionRenderer));
        }
    }
}
