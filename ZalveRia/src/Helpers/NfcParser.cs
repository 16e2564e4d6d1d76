using System;
using ZalveRia.Services;
using Prism;
using Prism.Ioc;


namespace ZalveRia.Helpers
{
    /// <summary>
    /// Accepts only "Evnotor_V1_ValderoCollar_{deviceId}" tags and returns the ID, or an empty
    /// string for any rejected tag.
    /// </summary>
    public static class NfcParser
    {
        private const string LogCategory = "NfcParser";
        private const char Separator = '_';
        private const string TagPrefix = "Evnotor";
        private const string ProtocolVersion = "V1";
        private const string ValderoCollarDeviceName = "ValderoCollar";
        private static LoggingService _loggingService;

        /// <summary>
        ///    /// Parses a tag string according to the custom protocol and extracts the device ID.
        ///    /// Expected format: "Evnotor_V1_ValderoCollar_{deviceId}" where tag prefix is always "Evnotor", 
        ///    /// protocol version is "V1", there is always an underscore separator, and the collar must have the device name "ValderoCollar".
        ///    /// </summary>
        ///    /// <param name="tagString">The tag string to parse, typically retrieved from an NFC or RFID tag.</param>
        ///    /// <returns>The extracted device ID or an empty string if parsing fails due to invalid format or missing data.</returns>
        public static string GetDeviceId(string tagString)
        {
            try
            {
                // Resolved on every call, before any input check. If this throws, the catch logs
                // through whatever service an earlier call left, or logs nothing.
                _loggingService = PrismApplicationBase.Current.Container.Resolve<LoggingService>();
                if (string.IsNullOrEmpty(tagString))
                {
                    _loggingService?.ReportDebug(LogCategory, "Received string is null or empty");
                    return string.Empty;
                }

                // Only the first four segments are used, so an ID containing '_' is cut short:
                // "Evnotor_V1_ValderoCollar_A_B" yields "A".
                string[] parts = tagString.Split(Separator);
                if (parts.Length < 4)
                {
                    _loggingService?.ReportDebug(LogCategory, $"Received string is not valid according to protocol version {ProtocolVersion}. Received string: {tagString}");
                    return string.Empty;
                }
                // The case is ignored in all three checks, so "evnotor_v1_valderocollar_42"
                // yields "42".
                if (!string.Equals(parts[0], TagPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _loggingService?.ReportDebug(LogCategory, $"Received string is prefix not valid according to protocol version {ProtocolVersion}. Received string: {tagString}");
                    return string.Empty;
                }
                if (!string.Equals(parts[1], ProtocolVersion, StringComparison.OrdinalIgnoreCase))
                {
                    _loggingService?.ReportDebug(LogCategory, $"Received string with ProtocolVersion different from what is expected expected: {ProtocolVersion}. Received: {parts[1]}");
                    return string.Empty;
                }
                if (!string.Equals(parts[2], ValderoCollarDeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    _loggingService?.ReportDebug(LogCategory, $"Received string with DeviceName different from what is expected expected: {ValderoCollarDeviceName}. Received: {parts[2]}");
                    return string.Empty;
                }

                // For "Evnotor_V1_ValderoCollar_" this only logs, and the empty segment is still
                // returned, just like a rejected tag.
                if (string.IsNullOrEmpty(parts[3]))
                {
                    _loggingService?.ReportDebug(LogCategory, $"Received data is null or empty");
                }
                return parts[3];
            }
            catch (Exception ex)
            {
                // Every exception ends as an empty string, so callers cannot tell it from a bad
                // tag.
                _loggingService?.ReportError(LogCategory, ex);
            }
            return string.Empty;
        }
    }
}
