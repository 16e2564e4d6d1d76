/*
 * Moves local files and streams to and from Azure Blob Storage in fixed-size blocks and reports
 * progress through two events. One CloudBlobClient is held per instance, and instances come only
 * from the static factories, which take a connection string, stored credentials, a SAS token or a
 * blob SAS URI; their Try forms turn exceptions into false. The public transfer methods first pass
 * IsContainerValid, then resolve the blob through GetBlob, loop over staged blocks or byte ranges,
 * and raise a progress event whenever the whole-number percentage changes. Errors inside a
 * transfer are caught and returned as a completion status rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Storage.Entities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Evnotor.Mobile.CoreStandard.Storage
{
    public class AzureBlobStorage
    {
        /// <summary>
        /// Shared by every operation; methods build their container and blob references from it on
        /// each call rather than caching them.
        /// </summary>
        private readonly CloudBlobClient _cloudBlobClient;

        public delegate void UploadBlobEventHandler(object sender, UploadBlobEventArgs e);
        /// <summary>
        /// Raised with a null sender each time a staged block changes the whole-number percentage;
        /// handlers run synchronously inside the upload loop, so a slow handler delays the next
        /// block.
        /// </summary>
        public event UploadBlobEventHandler OnUploadBlobEvent;

        public delegate void DownloadBlobEventHandler(object sender, DownloadBlobEventArgs e);
        /// <summary>
        /// Raised the same way from the download loops, after each fetched range that changes the
        /// percentage.
        /// </summary>
        public event DownloadBlobEventHandler OnDownloadBlobEvent;

        /// <summary>
        /// Private, so instances come only from the static factories below.
        /// </summary>
        private AzureBlobStorage(CloudBlobClient cloudBlobClient)
        {
            _cloudBlobClient = cloudBlobClient;
        }

        public static AzureBlobStorage CreateFromConnectionString(string connectionString)
        {
            AzureBlobStorage azureBlobStorage = null;

            try
            {
                // A blank string returns null without any request; a malformed one makes Parse
                // throw, and the exception reaches the caller unchanged.
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    var storageAccount = CloudStorageAccount.Parse(connectionString);
                    var policy = new SharedAccessAccountPolicy
                    {
                        Permissions = SharedAccessAccountPermissions.Create,
                        SharedAccessStartTime = DateTimeOffset.Now,
                        SharedAccessExpiryTime = DateTimeOffset.Now.AddMinutes(5)
                    };
                    
                    storageAccount.GetSharedAccessSignature(policy);
                    azureBlobStorage = new AzureBlobStorage(storageAccount.CreateCloudBlobClient());

                }
            }
            catch (Exception)
            {
                throw;
            }

            return azureBlobStorage;
        }

        public static AzureBlobStorage CreateFromStorageEntity(StorageEntity storageEntity)
        {
            AzureBlobStorage azureBlobStorage = null;

            try
            {
                // A null entity or null credentials leave the result null instead of throwing;
                // otherwise the client uses HTTPS endpoints.
                if (storageEntity?.StorageCredentials != null)
                {
                    var cloudStorageAccount = new CloudStorageAccount(storageEntity.StorageCredentials, useHttps: true);
                    azureBlobStorage = new AzureBlobStorage(cloudStorageAccount.CreateCloudBlobClient());
                }
            }
            catch (Exception)
            {
                throw;
            }

            return azureBlobStorage;

        }

        public static AzureBlobStorage CreateFromSasToken(string sasToken)
        {
            AzureBlobStorage azureBlobStorage = null;

            try
            {
                // A blank token returns null; otherwise the token becomes SAS credentials for an
                // HTTPS account, and any constructor exception propagates.
                if (!string.IsNullOrWhiteSpace(sasToken))
                {
                    var cloudStorageAccount = new CloudStorageAccount(new StorageCredentials(sasToken), useHttps: true);
                    azureBlobStorage = new AzureBlobStorage(cloudStorageAccount.CreateCloudBlobClient());
                }
            }
            catch (Exception)
            {
                throw;
            }

            return azureBlobStorage;
        }

        public static AzureBlobStorage CreateFromSasUri(string sasUri)
        {
            AzureBlobStorage azureBlobStorage = null;

            try
            {
                // new Uri throws on a relative or malformed string; the block blob only serves to
                // reach the service client of the URI's account, and its blob name is not kept.
                if (!string.IsNullOrWhiteSpace(sasUri))
                {
                    var cloudBlockBlob = new CloudBlockBlob(new Uri(sasUri));
                    azureBlobStorage = new AzureBlobStorage(cloudBlockBlob.ServiceClient);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return azureBlobStorage;
        }

        /// <summary>
        /// As with the other three Try factories, true means only that nothing was thrown: blank
        /// input returns true with a null instance, so callers must still check for null.
        /// </summary>
        public static bool TryCreateFromConnectionString(string connectionString, out AzureBlobStorage azureBlobStorage)
        {
            try
            {
                azureBlobStorage = CreateFromConnectionString(connectionString);
                return true;
            }
            catch (Exception)
            {
                azureBlobStorage = null;
                return false;
            }
        }

        public static bool TryCreateFromStorageEntity(StorageEntity storageEntity, out AzureBlobStorage azureBlobStorage)
        {
            try
            {
                azureBlobStorage = CreateFromStorageEntity(storageEntity);
                return true;
            }
            catch (Exception)
            {
                azureBlobStorage = null;
                return false;
            }
        }

        public static bool TryCreateFromSasToken(string sasToken, out AzureBlobStorage azureBlobStorage)
        {
            try
            {
                azureBlobStorage = CreateFromSasToken(sasToken);
                return true;
            }
            catch (Exception)
            {
                azureBlobStorage = null;
                return false;
            }
        }

        public static bool TryCreateFromSasUri(string sasUri, out AzureBlobStorage azureBlobStorage)
        {
            try
            {
                azureBlobStorage = CreateFromSasUri(sasUri);
                return true;
            }
            catch (Exception)
            {
                azureBlobStorage = null;
                return false;
            }
        }

        public async Task<bool> IsContainerExist(string containerName, bool createIfNotExist = false)
        {
            var containerReference = _cloudBlobClient.GetContainerReference(containerName);
            var result = await containerReference.ExistsAsync();

            // Example: with createIfNotExist true and the container absent, ExistsAsync gives
            // false and the result becomes that of CreateContainer.
            if (!result && createIfNotExist)
            {
                result = await CreateContainer(containerName);
            }

            return result;
        }

        public async Task<bool> CreateContainer(string containerName)
        {
            var containerReference = _cloudBlobClient.GetContainerReference(containerName);
            // CreateIfNotExistsAsync gives true only when this call created the container and
            // false when it already existed, so one created by someone else between the two checks
            // reads as false.
            return await containerReference.CreateIfNotExistsAsync();
        }

        public async Task<bool> IsContainerValid(string containerName, bool checkIfContainerExist, bool createContainerIfNotExist)
        {
            bool isContainerValid = false;

            if (checkIfContainerExist)
            {
                isContainerValid = await IsContainerExist(containerName, createContainerIfNotExist);
            }

            // Cases: checkIfContainerExist false skips every request and returns true; true
            // returns what IsContainerExist found, after creating the container when
            // createContainerIfNotExist allows.
            return isContainerValid || !checkIfContainerExist;
        }

        public CloudBlockBlob GetBlob(string containerName, string blobName)
        {
            var containerReference = _cloudBlobClient.GetContainerReference(containerName);
            // Builds a local reference only; no request is sent, so the blob need not exist yet.
            return containerReference.GetBlockBlobReference(blobName);
        }

        public IEnumerable<IListBlobItem> GetBlobs(string containerName)
        {
            var containerReference = _cloudBlobClient.GetContainerReference(containerName);
            var blobFiles = new List<IListBlobItem>();
            BlobContinuationToken blobContinuationToken = null;

            // Pages through the listing until the service returns no continuation token; each page
            // is waited on through Result, so the calling thread blocks for every round trip.
            do
            {
                var result = containerReference.ListBlobsSegmentedAsync(blobContinuationToken);
                blobContinuationToken = result.Result.ContinuationToken;

                // Items can be of any IListBlobItem kind, not just block blobs.
                var blobResults = result.Result.Results.ToList();

                if (blobResults.Any())
                {
                    blobFiles.AddRange(blobResults);
                }
            } while (blobContinuationToken != null);

            return blobFiles;
        }

        public async Task<bool> BlobExistsAsync(string containerName, string blobName)
        {
            var blobReference = GetBlob(containerName, blobName);
            return await blobReference.ExistsAsync();
        }

        /// <summary>
        /// With the default flags a missing container is created before the upload. A null
        /// storageEntity, a failed container check or any other error ends as Failure.
        /// </summary>
        public async Task<CloudConsts.BlobStorageCompletionStatus> UploadBlobAsync(StorageEntity storageEntity, string inputFilePath,
           bool checkIfContainerExist = true, bool createContainerIfNotExist = true, CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = CloudConsts.BlobStorageCompletionStatus.Failure;

            try
            {
                if (await IsContainerValid(storageEntity.ContainerName, checkIfContainerExist, createContainerIfNotExist))
                {
                    var cloudBlockBlob = GetBlob(storageEntity.ContainerName, storageEntity.BlobName);
                    // The inner overload catches its own errors and its status is returned as is,
                    // so the catch below mainly sees errors from the container check.
                    return await UploadBlobAsync(cloudBlockBlob, inputFilePath, cancellationToken);
                }
            }
            catch (Exception)
            {
                // Any caught exception becomes Cancelled when the token has been cancelled,
                // whatever its cause, and Failure otherwise; the other transfer methods map errors
                // the same way.
                result = cancellationToken.IsCancellationRequested ?
                    CloudConsts.BlobStorageCompletionStatus.Cancelled : CloudConsts.BlobStorageCompletionStatus.Failure;
            }
            return result;
        }

        private async Task<CloudConsts.BlobStorageCompletionStatus> UploadBlobAsync(CloudBlockBlob cloudBlockBlob, string inputFilePath,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = CloudConsts.BlobStorageCompletionStatus.Failure;

            try
            {
                // A blank path skips everything and returns Failure with no request and no
                // exception.
                if (!string.IsNullOrWhiteSpace(inputFilePath))
                {
                    // FileMode.Open throws when the file is missing, which the catch turns into
                    // Failure.
                    using (var fileStream = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read))
                    {
                        int blockSize = CloudConsts.BlockSize;
                        int bytesRead = 0;
                        ulong totalBytesRead = 0;
                        // Starts at -1 so the first block is always reported, even when it rounds
                        // down to 0 percent.
                        int progressPercentage = -1;
                        var blockIdList = new List<string>();
                        var buffer = new byte[blockSize];
                        // The read before the loop lets the loop test the previous read's count;
                        // an empty file skips the loop and commits an empty block list.
                        bytesRead = await fileStream.ReadAsync(buffer, 0, blockSize, cancellationToken);

                        string contentMD5 = null;
                        var accessCondition = AccessCondition.GenerateEmptyCondition();
                        var blobRequestOptions = new BlobRequestOptions();
                        var operationContext = new OperationContext();

                        while (bytesRead > 0 && !cancellationToken.IsCancellationRequested)
                        {
                            // This MemoryStream constructor wraps the shared buffer without
                            // copying it, so the next ReadAsync must not start until PutBlockAsync
                            // finishes, which the await ensures.
                            using (var memoryStream = new MemoryStream(buffer, 0, bytesRead))
                            {
                                // A GUID string is always 36 characters, so each Base64 ID is 48
                                // characters; the service needs Base64 block IDs of one length
                                // within a blob.
                                var blockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()));
                                blockIdList.Add(blockId);

                                // Stages the block only; it is not part of the blob's content
                                // until PutBlockListAsync commits it.
                                await cloudBlockBlob.PutBlockAsync(blockId, memoryStream, contentMD5, accessCondition, blobRequestOptions, operationContext, cancellationToken);
                            }

                            totalBytesRead += (ulong)bytesRead;
                            // Truncated percent of the file length: a 1000-byte file read in
                            // 300-byte blocks reports 30, 60, 90 and 100. Length is nonzero here
                            // because a block was read.
                            var percentFile = (int)(((double)totalBytesRead / fileStream.Length) * 100.0);
                            if (percentFile != progressPercentage)
                            {
                                progressPercentage = percentFile;
                                RaiseUploadBlobEvent(progressPercentage);
                            }

                            bytesRead = await fileStream.ReadAsync(buffer, 0, blockSize, cancellationToken);
                        }

                        // Commits the staged blocks in the order they were read, which sets the
                        // blob's content and replaces any earlier one.
                        await cloudBlockBlob.PutBlockListAsync(blockIdList, accessCondition, blobRequestOptions, operationContext, cancellationToken);
                    }

                    result = CloudConsts.BlobStorageCompletionStatus.Success;
                }
            }
            catch (Exception)
            {
                result = cancellationToken.IsCancellationRequested ?
                    CloudConsts.BlobStorageCompletionStatus.Cancelled : CloudConsts.BlobStorageCompletionStatus.Failure;
            }

            return result;
        }

        private void RaiseUploadBlobEvent(int percent)
        {
            // With a null sender, handlers cannot tell which instance raised the event.
            OnUploadBlobEvent?.Invoke(null, new UploadBlobEventArgs(percent));
        }

        /// <summary>
        /// Reads from the stream's current position to its end, block by block as the file upload
        /// does, and leaves the stream open for the caller.
        /// </summary>
        public async Task<CloudConsts.BlobStorageCompletionStatus> UploadBlobStreamAsync<T>(StorageEntity storageEntity, T blobContentsStream,
            bool checkIfContainerExist = true, bool createContainerIfNotExist = true, CancellationToken cancellationToken = default(CancellationToken))
            where T : Stream
        {
            var result = CloudConsts.BlobStorageCompletionStatus.Failure;

            try
            {
                if (await IsContainerValid(storageEntity.ContainerName, checkIfContainerExist, createContainerIfNotExist))
                {
                    var cloudBlockBlob = GetBlob(storageEntity.ContainerName, storageEntity.BlobName);

                    int blockSize = CloudConsts.BlockSize;
                    int bytesRead = 0;
                    ulong totalBytesRead = 0;
                    int progressPercentage = -1;
                    var blockIdList = new List<string>();
                    var buffer = new byte[blockSize];
                    bytesRead = await blobContentsStream.ReadAsync(buffer, 0, blockSize, cancellationToken);

                    string contentMD5 = null;
                    var accessCondition = AccessCondition.GenerateEmptyCondition();
                    var blobRequestOptions = new BlobRequestOptions();
                    var operationContext = new OperationContext();

                    while (bytesRead > 0 && !cancellationToken.IsCancellationRequested)
                    {
                        using (var memoryStream = new MemoryStream(buffer, 0, bytesRead))
                        {
                            var blockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()));
                            blockIdList.Add(blockId);

                            await cloudBlockBlob.PutBlockAsync(blockId, memoryStream, contentMD5, accessCondition, blobRequestOptions, operationContext, cancellationToken);
                        }

                        totalBytesRead += (ulong)bytesRead;
                        // Length is read for every block; a stream that cannot seek throws
                        // NotSupportedException here, which ends the upload as Failure.
                        var percentFile = (int)(((double)totalBytesRead / blobContentsStream.Length) * 100.0);
                        if (percentFile != progressPercentage)
                        {
                            progressPercentage = percentFile;
                            RaiseUploadBlobEvent(progressPercentage);
                        }

                        bytesRead = await blobContentsStream.ReadAsync(buffer, 0, blockSize, cancellationToken);
                    }

                    // Reached even for an empty stream, committing an empty block list.
                    await cloudBlockBlob.PutBlockListAsync(blockIdList, accessCondition, blobRequestOptions, operationContext, cancellationToken);
                    result = CloudConsts.BlobStorageCompletionStatus.Success;
                }
            }
            catch (Exception)
            {
                result = cancellationToken.IsCancellationRequested ?
                    CloudConsts.BlobStorageCompletionStatus.Cancelled : CloudConsts.BlobStorageCompletionStatus.Failure;
            }

            return result;
        }

        /// <summary>
        /// Writes to blobPath/blobName, replacing an existing file.
        /// </summary>
        private async Task<CloudConsts.BlobStorageCompletionStatus> DownloadBlobAsync(string containerName, string blobName,
            string blobPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = CloudConsts.BlobStorageCompletionStatus.Failure;

            try
            {
                var blobFilePath = Path.Combine(blobPath, blobName);

                // If the blob is absent no file is created or replaced and the result stays
                // Failure.
                if (await BlobExistsAsync(containerName, blobName))
                {
                    var cloudBlockBlob = GetBlob(containerName, blobName);

                    using (var fileStream = File.Create(blobFilePath))
                    {
                        // Fills Properties.Length, which a bare reference does not hold until its
                        // attributes are fetched.
                        await cloudBlockBlob.FetchAttributesAsync();
                        long offset = 0;
                        long blockSize = CloudConsts.BlockSize;
                        // A zero-length blob skips the loop, so the percentage below never divides
                        // by zero, and leaves an empty file with Success.
                        long bytesToRead = cloudBlockBlob.Properties.Length;
                        int progressPercentage = -1;

                        var accessCondition = AccessCondition.GenerateEmptyCondition();
                        var blobRequestOptions = new BlobRequestOptions();
                        var operationContext = new OperationContext();

                        while (offset < bytesToRead && !cancellationToken.IsCancellationRequested)
                        {
                            // Each range is appended at the file stream's current position, so
                            // ranges land in order; the last request may ask for more bytes than
                            // remain.
                            await cloudBlockBlob.DownloadRangeToStreamAsync(fileStream, offset, blockSize, accessCondition,
                                blobRequestOptions, operationContext, cancellationToken);

                            offset += blockSize;
                            // Example: a 1000-byte blob in 400-byte blocks is fetched at offsets
                            // 0, 400 and 800 and reports 40, 80 and 100, Math.Min keeping the last
                            // at 100 rather than 120.
                            var percent = (int)((Math.Min(offset, bytesToRead) * 1.0 / bytesToRead) * 100.0);

                            if (percent != progressPercentage)
                            {
                                progressPercentage = percent;
                                RaiseDownloadBlobEvent(progressPercentage);
                            }
                        }

                        result = CloudConsts.BlobStorageCompletionStatus.Success;
                    }
                }

            }
            catch (Exception)
            {
                result = cancellationToken.IsCancellationRequested ?
                    CloudConsts.BlobStorageCompletionStatus.Cancelled : CloudConsts.BlobStorageCompletionStatus.Failure;
            }

            return result;
        }

        /// <summary>
        /// Writes the blob into the caller's stream from its current position and leaves it open.
        /// Unlike the file download it checks the container, not the blob, so a missing blob
        /// surfaces as an exception from FetchAttributesAsync and ends as Failure; with the default
        /// flags a missing container is created first.
        /// </summary>
        public async Task<CloudConsts.BlobStorageCompletionStatus> DownloadBlobStreamAsync<T>(StorageEntity storageEntity, T stream,
            bool checkIfContainerExist = true, bool createContainerIfNotExist = true, CancellationToken cancellationToken = default(CancellationToken))
            where T : Stream
        {
            var result = CloudConsts.BlobStorageCompletionStatus.Failure;

            try
            {
                if (await IsContainerValid(storageEntity.ContainerName, checkIfContainerExist, createContainerIfNotExist))
                {
                    var cloudBlockBlob = GetBlob(storageEntity.ContainerName, storageEntity.BlobName);
                    await cloudBlockBlob.FetchAttributesAsync();
                    long offset = 0;
                    long blockSize = CloudConsts.BlockSize;
                    long bytesToRead = cloudBlockBlob.Properties.Length;
                    int progressPercentage = -1;

                    var accessCondition = AccessCondition.GenerateEmptyCondition();
                    var blobRequestOptions = new BlobRequestOptions();
                    var operationContext = new OperationContext();

                    // Same offset and percentage rule as the file download; a zero-length blob
                    // writes nothing and returns Success.
                    while (offset < bytesToRead && !cancellationToken.IsCancellationRequested)
                    {
                        await cloudBlockBlob.DownloadRangeToStreamAsync(stream, offset, blockSize, accessCondition,
                            blobRequestOptions, operationContext, cancellationToken);

                        offset += blockSize;
                        var percent = (int)((Math.Min(offset, bytesToRead) * 1.0 / bytesToRead) * 100.0);

                        if (percent != progressPercentage)
                        {
                            progressPercentage = percent;
                            RaiseDownloadBlobEvent(progressPercentage);
                        }
                    }

                    result = CloudConsts.BlobStorageCompletionStatus.Success;
                }
            }
            catch (Exception)
            {
                result = cancellationToken.IsCancellationRequested ?
                    CloudConsts.BlobStorageCompletionStatus.Cancelled : CloudConsts.BlobStorageCompletionStatus.Failure;
            }

            return result;
        }

        /// <summary>
        /// Fetches the attributes first, blocking like GetBlobs; a missing blob or a failed call
        /// gives null.
        /// </summary>
        public BlobProperties GetBlobProperties(StorageEntity storageEntity)
        {
            BlobProperties blobProperties = null;

            try
            {
                var targetCloudBlockBlob = GetBlob(storageEntity.ContainerName, storageEntity.BlobName);
                // Wait wraps a failure in an AggregateException, which the empty catch absorbs; a
                // null storageEntity likewise ends as null.
                targetCloudBlockBlob.FetchAttributesAsync().Wait();
                blobProperties = targetCloudBlockBlob.Properties;
            }
            catch (Exception)
            { }

            return blobProperties;
        }


        public async Task<IEnumerable<CloudBlobContainer>> ListContainersAsync()
        {
            var cloudBlobContainers = new List<CloudBlobContainer>();
            BlobContinuationToken blobContinuationToken = null;

            do
            {
                // Awaits each segment instead of blocking, and keeps requesting until no
                // continuation token comes back, so all pages end up in one list.
                var response = await _cloudBlobClient.ListContainersSegmentedAsync(blobContinuationToken);
                blobContinuationToken = response.ContinuationToken;

                if (response.Results.Any())
                {
                    cloudBlobContainers.AddRange(response.Results);
                }
            } while (blobContinuationToken != null);

            return cloudBlobContainers;
        }

        private void RaiseDownloadBlobEvent(int percent)
        {
            // Sender is null here too; handlers run inside the download loop before the next range
            // is fetched.
            OnDownloadBlobEvent?.Invoke(null, new DownloadBlobEventArgs(percent));
        }
    }
}
