/*
 * Uploads the device's log files to cloud blob storage and then deletes the local copies.
 * StartCloudLogging runs one upload at once and then schedules another every 12 hours.
 * UploadLogsToCloud lists the log folder and skips today's file unless forced. It names each
 * remaining file, gets a storage connection string and sends the batch through
 * AzureBlobStorageHelper. It then deletes every non-today file whose path is not among the failed
 * keys. Exceptions are logged rather than thrown.
 */
using ZalveRia.Consts;
using Evnotor.Mobile.CoreStandard;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Providers;
using Evnotor.Mobile.CoreStandard.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using ZalveRia.Models;

namespace ZalveRia.Services
{
    public class CloudService
    {
        private readonly CloudStorageService _cloudStorageService;
        private readonly IDeviceIDProvider _deviceIdProvider;
        private readonly LoggingService _loggingService;

        public CloudService(CloudStorageService cloudStorageService, IDeviceIDProvider deviceIdProvider, LoggingService loggingService)
        {
            _cloudStorageService = cloudStorageService;
            _deviceIdProvider = deviceIdProvider;
            _loggingService = loggingService;
        }


        /// <summary>
        /// The first upload is awaited, so the caller waits for it. The timer callback returns
        /// true, so it keeps firing every 12 hours. Each tick starts the upload on a background
        /// task without awaiting it.
        /// </summary>
        public async Task StartCloudLogging()
        {
            await UploadLogsToCloud();

            Device.StartTimer(TimeSpan.FromHours(12), () =>
            {
                _ = Task.Run(async () =>
                {
                    await UploadLogsToCloud();
                });

                return true;
            });
        }

        public async Task UploadLogsToCloud(bool force = false)
        {
            try
            {
                _loggingService?.ReportDebug(nameof(CloudService), $"UploadLogsToCloud started. force = {force}");
                if (!Directory.Exists(LogsConsts.LogFolderPath))
                {
                    _loggingService?.ReportWarning(nameof(CloudService), $"Cannot find a logs folder in path: {LogsConsts.LogFolderPath}");
                    return;
                }

                var logFilesPaths = Directory.GetFiles(LogsConsts.LogFolderPath);
                if (logFilesPaths.Length == 0)
                {
                    _loggingService?.ReportDebug(nameof(CloudService), "No log files found on the device.");
                    return;
                }

                _loggingService?.ReportDebug(nameof(CloudService), $"{logFilesPaths.Length} log files were found on the device.");

                var deviceId = _deviceIdProvider?.LogDeviceID;
                // The date is formatted with a fixed culture so it can be matched as a substring
                // of log file paths. A path containing it is treated as today's file.
                var dateTime = DateTime.Now.ToString("yyyy-MM-dd", new CultureInfo("en-us").DateTimeFormat);
                var farmId = LocalService.UserCredentials?.FarmCode.ToString();

                string storageConnectionString = await _cloudStorageService.GetStorageConnectionString((int)DeviceType.MyPhone);

                Dictionary<string, string> filesToUpload = new Dictionary<string, string>();

                foreach (var filePath in logFilesPaths)
                {
                    var isToday = filePath.Contains(dateTime);
                    // if it's today - add only if forced
                    if ((force == false && isToday))
                        continue;

                    // The blob name puts the app version, farm code and device ID, joined by
                    // underscores, in front of the original file name and extension. A null farm
                    // code or device ID leaves that segment empty.
                    var name = $"{AppInfo.VersionString}_{farmId}_{deviceId}_{Path.GetFileNameWithoutExtension(filePath)}{Path.GetExtension(filePath)}";
                    // Paths returned by Directory.GetFiles are distinct, so Add never meets a
                    // duplicate key.
                    filesToUpload.Add(filePath, name);
                    _loggingService?.ReportDebug(nameof(CloudService), $"added file {filePath} to files for upload as {name}");
                }

                _loggingService?.ReportDebug(nameof(CloudService), $"{filesToUpload.Count} log files were found for upload");

                if (filesToUpload.Count == 0)
                    return;

                var resultDictionary = await AzureBlobStorageHelper.UploadFilesToStorageAsync(storageConnectionString, filesToUpload);

                var failedUploads = resultDictionary
                    .Where(us => !us.Value)
                    .Select(us => us.Key)
                    .ToList();

                if (failedUploads.Any())
                {
                    failedUploads.ForEach(fu =>
                    {
                        _loggingService.ReportError(nameof(CloudService), $"Failed uploading {fu} to storage.");
                    });
                }
                else
                {
                    _loggingService?.ReportDebug(nameof(CloudService), $"{filesToUpload.Count} log files were uploaded successfully!");
                }

                // Today's file is never deleted, even when force uploaded it. Every other file was
                // queued for upload, so it is removed unless its path appears among the failed
                // keys.
                foreach (var item in logFilesPaths)
                {
                    if (!item.Contains(dateTime) && !failedUploads.Contains(item))
                    {
                        _loggingService?.ReportDebug(nameof(CloudService), $"Deleting file {item} from the device");
                        File.Delete(item);
                    }
                }

            }
            catch (Exception exception)
            {
                // Any failure, including an I/O error partway through the deletions, is logged and
                // swallowed. The remaining files stay on the device until the next run.
                _loggingService?.ReportError(nameof(CloudService), exception);
            }
        }
    }
}
