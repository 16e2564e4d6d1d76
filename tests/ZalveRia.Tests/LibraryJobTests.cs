/*
 * Runs the library's blob storage, log upload and reachability helpers against the live farm
 * server and the blob emulator. The constructor points the library's server address at the farm
 * server and then initialises DeployParameters with a name that has no environment suffix, so
 * every library address comes from the override. Dispose clears the override again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Helpers;
using Evnotor.Mobile.CoreStandard.Services;
using Evnotor.Mobile.CoreStandard.Storage;
using Evnotor.Mobile.CoreStandard.Storage.Entities;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace ZalveRia.Tests
{
    /// <summary>
    /// The library's own jobs as examples/CoreStandard runs them, against the farm server (FARM_URL) and the
    /// blob emulator (AZURITE_BLOB_URL) that .ci/run starts.
    /// </summary>
    public class LibraryJobTests : IDisposable
    {
        /// <summary>
        /// Falls back to the local farm server when the variable is not set.
        /// </summary>
        private static readonly string FarmUrl = Environment.GetEnvironmentVariable("FARM_URL") ?? "http://127.0.0.1:5080";
        private static readonly string BlobUrl = Environment.GetEnvironmentVariable("AZURITE_BLOB_URL") ?? "http://127.0.0.1:10000/devstoreaccount1";
        /// <summary>
        /// Connection string for the emulator account, with its blob endpoint taken from BlobUrl.
        /// </summary>
        private static readonly string DevelopmentAccount = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;"
            + $"AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint={BlobUrl};";

        public LibraryJobTests()
        {
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", FarmUrl + "/");
            // Must run after the variable is set, because Init reads it when it builds the
            // addresses.
            DeployParameters.Instance.Init("jobs");
        }

        public void Dispose() => Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", null);

        [Fact]
        public async Task Blob_stream_round_trip_reports_progress_and_properties()
        {
            var storage = AzureBlobStorage.CreateFromConnectionString(DevelopmentAccount);
            var uploads = new List<int>();
            var downloads = new List<int>();
            storage.OnUploadBlobEvent += (sender, e) => uploads.Add(e.Percent);
            storage.OnDownloadBlobEvent += (sender, e) => downloads.Add(e.Percent);
            // A new GUID per run gives a fresh blob name in the "jobtests" container.
            var entity = StorageEntity.CreateFromSasUri($"{BlobUrl}/jobtests/{Guid.NewGuid():N}.bin");
            // 5 × 512 × 1024 = 2,621,440 bytes of a repeating pattern. The progress events report
            // 40, 80 and 100, which means 1 MiB, 2 MiB and then the remaining half MiB of the 2.5
            // MiB total.
            var sent = Enumerable.Range(0, 5 * 512 * 1024).Select(i => (byte)(i * 7)).ToArray();
            var received = new MemoryStream();

            Assert.Equal(CloudConsts.BlobStorageCompletionStatus.Success, await storage.UploadBlobStreamAsync(entity, new MemoryStream(sent)));
            Assert.Equal(CloudConsts.BlobStorageCompletionStatus.Success, await storage.DownloadBlobStreamAsync(entity, received));

            Assert.Equal(sent, received.ToArray());
            Assert.Equal(new[] { 40, 80, 100 }, uploads);
            Assert.Equal(new[] { 40, 80, 100 }, downloads);
            Assert.Equal(sent.Length, storage.GetBlobProperties(entity).Length);
            // The uploaded blob must also appear when the container is listed.
            Assert.Contains(entity.BlobName, storage.GetBlobs("jobtests").OfType<CloudBlob>().Select(b => b.Name));
        }

        [Fact]
        public async Task Missing_log_files_are_the_device_files_storage_lacks()
        {
            var cloud = new CloudStorageService(new HttpService(null), null);
            var device = Guid.NewGuid().ToString("N");
            // Fetches a storage address for the phone device type, then stores two log objects
            // named with this run's device id.
            var sasUri = await cloud.GetStorageConnectionString((int)DeviceType.MyPhone);
            var stored = await AzureBlobStorageHelper.UploadObjectsToStorageAsync(sasUri, new Dictionary<string, string>
            {
                ["first"] = $"1.0.0_2107_{device}_2024-01-01.log",
                ["second"] = $"1.0.0_2107_{device}_2024-01-02.log",
            });
            // The device holds three log paths. Only the one whose date matches neither stored
            // object counts as missing.
            var onDevice = new List<string> { "/logs/2024-01-01.log", "/logs/2024-01-03.log", "/logs/2024-01-02.log" };

            Assert.All(stored.Values, Assert.True);
            Assert.Equal(new[] { "/logs/2024-01-03.log" }, await cloud.GetMissingLogFilesFromStorage((int)DeviceType.MyPhone, device, onDevice));
            // A device id with nothing stored reports every device file as missing, in the order
            // given.
            Assert.Equal(onDevice, await cloud.GetMissingLogFilesFromStorage((int)DeviceType.MyPhone, Guid.NewGuid().ToString("N"), onDevice));
        }

        [Fact]
        public async Task Reachability_is_true_for_the_farm_server_port_and_false_for_a_closed_one()
        {
            var farm = new Uri(FarmUrl);
            // Same free-port trick as above: the port is freed again, so connecting to it should
            // fail.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            Assert.True(await ConnectivityHelper.IsRemoteReachable(farm.Host, farm.Port));
            // The extra argument sets a short timeout so the closed port fails quickly.
            Assert.False(await ConnectivityHelper.IsRemoteReachable(farm.Host, closedPort, 1000));
        }
    }
}
