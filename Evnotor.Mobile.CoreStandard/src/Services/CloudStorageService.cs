/*
 * Wraps GET requests to the cloud storage service for one application id, built from the storage
 * base URL in DeployParameters. Two methods fetch storage connection strings; they log failures
 * and rethrow them. The other two list a device's stored files and work out which local log paths
 * are not yet in that listing; they log failures and return a list instead of throwing.
 * GetMissingLogFilesFromStorage calls GetLogFilesFromStorage, so a failed listing shows up there
 * as an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Providers;

namespace Evnotor.Mobile.CoreStandard.Services
{
    public class CloudStorageService
    {
        private readonly HttpService _httpService;
        private readonly ILoggerProvider _loggingService;

        public CloudStorageService(HttpService httpService, ILoggerProvider loggingService)
        {
            try
            {
                _httpService = httpService;
                _loggingService = loggingService;
            }
            catch (Exception e)
            { 
                _loggingService?.ReportFatal("Local Services", e);
            }
        }

        /// <summary>
        /// Fetches the single connection string for an application. The verbose log records only
        /// whether a value came back, never the value itself.
        /// </summary>
        public async Task<String> GetStorageConnectionString(int applicationID)
        {
            try
            {
                _loggingService?.ReportVerbose("Local Services", $"Call to GetStorageConnectionString with application id:{applicationID}");
                var toReturn = await _httpService.Get<string>(
                        DeployParameters.Instance.EvnotorCloudStorageBaseUrl, $"application/{applicationID}/storage/url")
                    .ConfigureAwait(false);
                _loggingService?.ReportVerbose("Local Services", $"Results for Get Storage Connection String with applicationID:{applicationID}: {(string.IsNullOrEmpty(toReturn) ? "none" : "received")}");
                return toReturn;

            }
            catch (Exception e)
            {
                _loggingService?.ReportError("CloudService", e);
                throw;
            }
        }

        /// <summary>
        /// Like GetStorageConnectionString but reads a JSON object of string keys and values. The
        /// log line interpolates the dictionary itself, which prints its type name rather than its
        /// entries.
        /// </summary>
        public async Task<Dictionary<string, string>> GetStorageConnectionStrings(int applicationID)
        {
            try
            {
                _loggingService?.ReportVerbose("Local Services", $"Call to GetStorageConnectionStrings with application id:{applicationID}");
                var toReturn = await _httpService.Get<Dictionary<string, string>>(
                        DeployParameters.Instance.EvnotorCloudStorageBaseUrl, $"application/{applicationID}/storage/urls")
                    .ConfigureAwait(false);
                _loggingService?.ReportVerbose("Local Services", $"Results for Get Storage Connection Strings with farm code:{applicationID} = {toReturn}");
                return toReturn;

            }
            catch (Exception e)
            {
                _loggingService?.ReportError("CloudService", e);
                throw;
            }
        }

        /// <summary>
        /// Returns those device paths whose file names appear in no storage entry. The storage
        /// listing is fetched only when the device list has entries.
        /// </summary>
        public async Task<IList<string>> GetMissingLogFilesFromStorage(int applicationID, string deviceId, List<string> onDeviceLogFiles)
        {
            _loggingService?.ReportVerbose("Local Services", $"Call to GetMissingLogFilesFromStorage with application id:{applicationID}, existing log files list:{string.Join(";", onDeviceLogFiles ?? new List<string>())}");
            var toReturn = new List<string>();
            try
            {
                // With nothing on the device there is nothing to compare, so the empty list goes
                // back without a network call.
                if (onDeviceLogFiles == null || onDeviceLogFiles.Count == 0)
                {
                    return toReturn;
                }

                var logFilesOnStorage = await GetLogFilesFromStorage(applicationID, deviceId);
                _loggingService?.ReportVerbose("Local Services", $"Call to GetMissingLogFilesFromStorage with application id:{applicationID}, Device id;{deviceId}, result:{string.Join(";",logFilesOnStorage)}");

                // An empty listing means every device path counts as missing.
                // GetLogFilesFromStorage also returns an empty listing after a failure. Here the
                // caller's own list instance is returned, not a copy.
                if (logFilesOnStorage == null || logFilesOnStorage.Count == 0)
                {
                    return onDeviceLogFiles;
                }

                foreach (var localLogFilePath in onDeviceLogFiles)
                {
                    var deviceFileName = System.IO.Path.GetFileName(localLogFilePath);

                    // Matching is by substring: the path "logs/app.log" gives the name "app.log",
                    // which counts as stored if any entry such as "dev1/app.log" contains it. A
                    // path with no file name part, such as one ending in a separator, is never
                    // reported.
                    if (string.IsNullOrEmpty(deviceFileName) || logFilesOnStorage.Any(f => f.Contains(deviceFileName)))
                    { 
                        continue;
                    }

                    toReturn.Add(localLogFilePath);
                }
            }
            catch (Exception e)
            {
                // The error is logged and the paths collected before it are returned; nothing is
                // rethrown.
                _loggingService?.ReportError("CloudService", e);
            }

            return toReturn;

        }

        /// <summary>
        /// Lists the storage entries for one device under an application. Any failure is logged and
        /// becomes an empty list, so callers see an error the same way as an empty folder.
        /// </summary>
        public async Task<IList<string>> GetLogFilesFromStorage(int applicationID, string deviceID)
        {
            _loggingService?.ReportVerbose("Local Services", $"Call to GetLogFilesFromStorage with application id:{applicationID}");
        
            try
            {
                var toReturn = await _httpService.Get<IList<string>>(
                        DeployParameters.Instance.EvnotorCloudStorageBaseUrl, $"application/{applicationID}/storage/files/{deviceID}")
                    .ConfigureAwait(false);
                _loggingService?.ReportVerbose("Local Services", $"Results for Get Log Files From Storage with application id:{applicationID} and Device id:{deviceID}. result: {string.Join(";",toReturn)}");
                return toReturn;

            }
            catch (Exception e)
            {
                _loggingService?.ReportError("CloudService", e);
                return new List<string>();   
            }
        }

    }
}
