// Short example of the library's own calls (jobs 18-20): blob storage, storage look-ups on the farm server, reachability
// and helpers. Farm server from EVNOTOR_SERVER_URL, the blob emulator's endpoint from AZURITE_BLOB_URL.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Evnotor.Mobile.CoreStandard;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Enums;
using Evnotor.Mobile.CoreStandard.Extensions;
using Evnotor.Mobile.CoreStandard.Helpers;
using Evnotor.Mobile.CoreStandard.Providers;
using Evnotor.Mobile.CoreStandard.Services;
using Evnotor.Mobile.CoreStandard.Storage;
using Evnotor.Mobile.CoreStandard.Storage.Entities;
using Microsoft.WindowsAzure.Storage.Blob;

// Called before any other DeployParameters member is read below.
DeployParameters.Instance.Init("example");
// Without the variable, the emulator's default local blob endpoint is used.
var blobUrl = Environment.GetEnvironmentVariable("AZURITE_BLOB_URL") ?? "http://127.0.0.1:10000/devstoreaccount1";
// The blob emulator's well-known development account, with the blob endpoint given explicitly.
var connectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;"
    + $"AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint={blobUrl};";
// The enum value 6 as an int, the application id for the storage look-ups; only the last call uses
// 0.
var application = (int)DeviceType.MyPhone;
var device = "example-device";
var cloud = new CloudStorageService(new HttpService(null), null);
// Prints the result, or the exception type and inner message, which unwraps the AggregateException
// from .Result; a failing call never stops the run.
void Show(string what, Func<object> call)
{
    try
    {
        Console.WriteLine($"  {what}: {call()}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"  {what}: threw {e.GetType().Name}: {(e.InnerException ?? e).Message}");
    }
}
// Example: LogName("a.log") gives "1.0.0_2107_example-device_a.log".
string LogName(string file) => $"1.0.0_2107_{device}_{file}";
var uploads = new List<int>();
var downloads = new List<int>();

Console.WriteLine($"Farm server {DeployParameters.Instance.EvnotorFarmsBaseUrl}, blob endpoint {blobUrl}");
Console.WriteLine("1. Blob storage");
// Outside Show, so a failure here ends the program; the SAS clients and the log entity below are
// built from this URI.
var sasUri = await cloud.GetStorageConnectionString(application);
// Uri.Query keeps the leading '?', so the token is passed with it.
var sasToken = new Uri(sasUri).Query;
Show("SAS URI of application 6", () => sasUri);
Show("CreateFromSasUri", () => AzureBlobStorage.CreateFromSasUri(sasUri) != null);
Show("TryCreateFromSasUri", () => AzureBlobStorage.TryCreateFromSasUri(sasUri, out _));
Show("CreateFromSasToken", () => AzureBlobStorage.CreateFromSasToken(sasToken) != null);
Show("TryCreateFromSasToken", () => AzureBlobStorage.TryCreateFromSasToken(sasToken, out _));
Show("CreateFromConnectionString", () => AzureBlobStorage.CreateFromConnectionString(connectionString) != null);
Show("TryCreateFromConnectionString", () => AzureBlobStorage.TryCreateFromConnectionString(connectionString, out _));
Show("CreateFromStorageEntity (SAS token entity)", () => AzureBlobStorage.CreateFromStorageEntity(StorageEntity.CreateFromSasToken(sasToken)) != null);
Show("TryCreateFromStorageEntity (SAS token entity)", () => AzureBlobStorage.TryCreateFromStorageEntity(StorageEntity.CreateFromSasToken(sasToken), out _));
// Built from container, blob name, read permission and a window from now to one hour later, for
// the last factory call.
var policyEntity = new StorageEntity("example", "policy.txt", CloudConsts.BlobPermissions.Read, DateTimeOffset.Now, DateTimeOffset.Now.AddHours(1));
// byPolicy is read after the Try call within the same string, so it shows the out value that call
// set.
Show("TryCreateFromStorageEntity (policy entity)", () => $"{AzureBlobStorage.TryCreateFromStorageEntity(policyEntity, out var byPolicy)}, client {byPolicy != null}");

// One client scoped by the SAS URI, one from the account key; the log steps use the first, the
// example container the second.
var bySasUri = AzureBlobStorage.CreateFromSasUri(sasUri);
var byAccount = AzureBlobStorage.CreateFromConnectionString(connectionString);
Show("IsContainerExist(\"example\")", () => byAccount.IsContainerExist("example").Result);
Show("CreateContainer(\"example\")", () => byAccount.CreateContainer("example").Result);
Show("IsContainerExist(\"example\", createIfNotExist: true)", () => byAccount.IsContainerExist("example", true).Result);

// Attached before the upload so its progress events are collected from the start.
bySasUri.OnUploadBlobEvent += (sender, e) => uploads.Add(e.Percent);
var file = Path.GetTempFileName();
// 5 × 512 × 1024 = 2,621,440 bytes (2.5 MiB); the byte cast wraps i, repeating 0 to 255.
File.WriteAllBytes(file, Enumerable.Range(0, 5 * 512 * 1024).Select(i => (byte)i).ToArray());
var logEntity = StorageEntity.CreateFromSasUri(sasUri);
// The entity is built from the SAS URI, then given a blob name carrying this device.
logEntity.BlobName = LogName("2024-01-01.log");
Show($"UploadBlobAsync(file 2.5 MiB) to {logEntity.ContainerName}/{logEntity.BlobName}", () => bySasUri.UploadBlobAsync(logEntity, file, false, false).Result);
Show("  upload progress", () => string.Join(" ", uploads));
File.Delete(file);

uploads.Clear();
byAccount.OnUploadBlobEvent += (sender, e) => uploads.Add(e.Percent);
byAccount.OnDownloadBlobEvent += (sender, e) => downloads.Add(e.Percent);
// Built from a plain blob URL with no SAS query; it is used only with the account client.
var streamEntity = StorageEntity.CreateFromSasUri($"{blobUrl}/example/stream.bin");
// 3 × 512 × 1024 = 1,572,864 bytes (1.5 MiB); i * 7 cast to byte gives a pattern compared after
// the download.
var sent = Enumerable.Range(0, 3 * 512 * 1024).Select(i => (byte)(i * 7)).ToArray();
Show("UploadBlobStreamAsync(stream 1.5 MiB) to example/stream.bin", () => byAccount.UploadBlobStreamAsync(streamEntity, new MemoryStream(sent)).Result);
Show("  upload progress", () => string.Join(" ", uploads));

// Values are LogName blob names, so they carry the device name that the listing below filters on.
Show("UploadObjectsToStorageAsync(two texts)", () => string.Join(", ", AzureBlobStorageHelper.UploadObjectsToStorageAsync(sasUri, new Dictionary<string, string>
{
    ["first log line"] = LogName("2024-01-02.log"),
    ["second log line"] = LogName("2024-01-03.log"),
}).Result));

// OfType<CloudBlob> skips listed items that are not blobs, such as directories.
Show("GetBlobs(app6-logs) of this device", () => string.Join(", ", bySasUri.GetBlobs(logEntity.ContainerName).OfType<CloudBlob>().Select(b => b.Name).Where(n => n.Contains(device))));
Show("GetBlobs(example)", () => string.Join(", ", byAccount.GetBlobs("example").OfType<CloudBlob>().Select(b => b.Name)));
Show("ListContainersAsync", () => string.Join(", ", byAccount.ListContainersAsync().Result.Select(c => c.Name)));
var received = new MemoryStream();
Show("DownloadBlobStreamAsync(example/stream.bin)", () => byAccount.DownloadBlobStreamAsync(streamEntity, received).Result);
Show("  download progress", () => string.Join(" ", downloads));
// SequenceEqual also compares lengths, so a short download prints False.
Show("  bytes equal to the uploaded stream", () => received.ToArray().SequenceEqual(sent));
// A null result prints "null" instead of throwing on p.
Show("GetBlobProperties(example/stream.bin)", () => byAccount.GetBlobProperties(streamEntity) is BlobProperties p ? $"Length {p.Length}, BlobType {p.BlobType}, LastModified {p.LastModified}" : "null");

Console.WriteLine("2. Storage look-ups");
Show("GetStorageConnectionStrings(6)", () => string.Join(", ", cloud.GetStorageConnectionStrings(application).Result.Keys));
Show($"GetLogFilesFromStorage(6, {device})", () => string.Join(", ", cloud.GetLogFilesFromStorage(application, device).Result));
// Two of these four file names match the file part of logs uploaded above; the other two do not.
var onDevice = new List<string> { "/logs/2024-01-01.log", "/logs/2024-01-03.log", "/logs/2024-01-04.log", "/logs/2024-01-05.log" };
Show($"GetMissingLogFilesFromStorage(6, {device}, {string.Join(" ", onDevice)})", () => string.Join(", ", cloud.GetMissingLogFilesFromStorage(application, device, onDevice).Result));

Console.WriteLine("3. Reachability and helpers");
var farm = new Uri(DeployParameters.Instance.EvnotorFarmsBaseUrl);
// Port 0 lets the OS pick a free port; stopping the listener at once leaves it closed for the
// check below.
var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
closed.Start();
var closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
closed.Stop();
Show("GetConnectivityString", () => ConnectivityHelper.GetConnectivityString());
Show($"IsRemoteReachable({farm.Host}, {farm.Port})", () => ConnectivityHelper.IsRemoteReachable(farm.Host, farm.Port).Result);
Show($"IsRemoteReachable({farm.Host}, {closedPort})", () => ConnectivityHelper.IsRemoteReachable(farm.Host, closedPort, 1000).Result);
Show($"IsReachable({farm.Host}) (port 80)", () => ConnectivityHelper.IsReachable(farm.Host, 1000).Result);

Show("JsonNetHelper.Serialize", () => JsonNetHelper.Serialize(new { FarmCode = 2107, Devices = new[] { device } }, Newtonsoft.Json.Formatting.None));
Show("JsonNetHelper.Deserialize", () => JsonNetHelper.Deserialize<Dictionary<string, int>>("{\"FarmCode\":2107}")["FarmCode"]);
Show("TrySerialize(null)", () => $"{((object)null).TrySerialize(out var json)} \"{json}\"");
// The JSON text "null" deserializes to no object, so this shows the Try result for that case.
Show("TryDeserialize(\"null\")", () => "null".TryDeserialize<Dictionary<string, int>>(out _));

var list = new List<string> { "x" };
// Called statically because List<T>.AddRange would win over the extension; list becomes x, y.
CollectionsExtensionMethods.AddRange(list, new[] { "y" });
list.AddRangeToTop(new[] { "a", "b" });
Show("AddRange then AddRangeToTop", () => list.AsString());
// Called statically because System.Linq can have a ToHashSet too; { 1, 1, 2 } gives a count of 2.
Show("ToObservable / ToHashSet", () => $"{list.ToObservable().Count} / {CollectionsExtensionMethods.ToHashSet(new[] { 1, 1, 2 }).Count}");
Show("ToDictionaryOverrideDuplicates", () => new[] { ("k", 1), ("j", 2), ("k", 3) }.ToDictionaryOverrideDuplicates(p => p.Item1, p => p.Item2).AsString(" "));
// Keys are string lengths: "three" gives 5 and "two" gives 3, beside the existing key 1.
Show("MergeIntoDictionary", () => new Dictionary<int, string> { [1] = "one" }.MergeIntoDictionary(new[] { "three", "two" }, s => s.Length).AsString(" "));
var seen = new List<string>();
list.Select(s => s.ToUpper()).ForEach(seen.Add);
Show("ForEach", () => seen.AsString("|"));
// second repeats App and adds Screen, so Union and Concat are compared on one shared and one extra
// member.
dynamic first = new ExpandoObject();
first.App = "example";
dynamic second = new ExpandoObject();
second.App = "example";
second.Screen = "Start";
Show("DynamicExtensions.Union / Concat", () => $"{Enumerable.Count(DynamicExtensions.Union(first, second))} / {Enumerable.Count(DynamicExtensions.Concat(first, second))}");
Show("DynamicExtensions.UnionToDictionary", () => ((IDictionary<string, string>)DynamicExtensions.UnionToDictionary(first, second)).AsString(" "));

// Enum.GetValues<T> is the generic form from .NET 5 on.
Show("ToShortString", () => string.Join(" ", Enum.GetValues<TargetEnvironment>().Select(e => $"{e}={e.ToShortString()}")));
// A thrown HttpRequestException prints its status code; any other exception ends the program, and
// success prints nothing.
try
{
    await cloud.GetStorageConnectionString(0);
}
catch (HttpRequestException e)
{
    Show("GetHttpStatusCode of GetStorageConnectionString(0)", () => e.GetHttpStatusCode());
}
