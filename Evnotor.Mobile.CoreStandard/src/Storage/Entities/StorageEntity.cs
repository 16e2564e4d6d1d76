/*
 * Describes one target blob for AzureBlobStorage, which reads ContainerName and BlobName to locate
 * the blob and StorageCredentials to build a client. Each way of building it fills a different
 * part: a SAS token gives credentials but no names, a SAS URI gives names and URIs but no
 * credentials, and the public constructor gives names and a stored policy.
 */
using System;
using Evnotor.Mobile.CoreStandard.Consts;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Evnotor.Mobile.CoreStandard.Storage.Entities
{
    /// <summary>
    /// Describes a target blob. Entities from a SAS URI carry names and URIs but no credentials.
    /// </summary>
    public class StorageEntity
    {
        /// <summary>
        /// Only CreateFromSasToken sets this, so it is the only path here that leads to a client in
        /// CreateFromStorageEntity.
        /// </summary>
        internal StorageCredentials StorageCredentials { get; private set; }
        private SharedAccessBlobPolicy SharedAccessBlobPolicy { get; set; }
        private Uri BlobUri { get; set; }
        private Uri ContainerUri { get; set; }
        private StorageUri BlobStorageUri { get; set; }
        public string BlobName { get; set; }
        public string ContainerName { get; set; }
        public BlobType BlobType { get; set; }

        /// <summary>
        /// Being internal, callers in other assemblies must go through the factories or the public
        /// constructor.
        /// </summary>
        internal StorageEntity() { }

        public static StorageEntity CreateFromSasToken(string sasToken)
        {
            StorageEntity storageEntity = null;

            // A blank token returns null rather than an entity with empty credentials.
            if (!string.IsNullOrWhiteSpace(sasToken))
            {
                storageEntity = new StorageEntity
                {
                    StorageCredentials = new StorageCredentials(sasToken)
                };
            }

            return storageEntity;
        }

        public static StorageEntity CreateFromSasUri(string sasUri)
        {
            StorageEntity storageEntity = null;

            if (!string.IsNullOrWhiteSpace(sasUri))
            {
                // A malformed URI makes the Uri constructor throw, and nothing here catches it.
                var cloudBlockBlob = new CloudBlockBlob(new Uri(sasUri));

                // When the parsed container is $root, the blob's name goes into ContainerName and
                // BlobName is left empty.
                storageEntity = new StorageEntity
                {
                    BlobType = cloudBlockBlob.BlobType,
                    ContainerUri = cloudBlockBlob.Container.Uri,
                    ContainerName = cloudBlockBlob.Container.Name.Equals("$root") ? cloudBlockBlob.Name : cloudBlockBlob.Container.Name,
                    BlobName = cloudBlockBlob.Container.Name.Equals("$root") ? string.Empty : cloudBlockBlob.Name,
                    BlobUri = cloudBlockBlob.Uri,
                    BlobStorageUri = cloudBlockBlob.StorageUri
                };
            }

            return storageEntity;
        }

        /// <summary>
        /// Stores a blob policy that nothing here uses to sign, so this entity has no credentials
        /// and CreateFromStorageEntity returns null for it.
        /// </summary>
        public StorageEntity(string containerName, string blobName, CloudConsts.BlobPermissions blobPermissions,
           DateTimeOffset expirationStartOffset, DateTimeOffset expirationEndOffset)
        {
            ContainerName = containerName;
            BlobName = blobName;

            // The cast maps by numeric value, so each BlobPermissions value must equal the
            // matching SDK flag.
            SharedAccessBlobPolicy = new SharedAccessBlobPolicy
            {
                Permissions = (SharedAccessBlobPermissions)blobPermissions,
                SharedAccessStartTime = expirationStartOffset,
                SharedAccessExpiryTime = expirationEndOffset
            };
        }
    }
}
