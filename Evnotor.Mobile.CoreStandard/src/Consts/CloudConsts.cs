/*
 * Collects the names and settings keys used for cloud storage, event hubs, service bus and
 * configuration sections in one static class. The const strings and the int are fixed into callers
 * when compiled, while the static strings can be reassigned at runtime. The two enums describe
 * blob access rights and the outcome of a blob transfer.
 */
using System;

namespace Evnotor.Mobile.CoreStandard.Consts
{
    public static class CloudConsts
    {
        public const string
            Breeding = "Breeding",
            EvnotorMonitoringSection = "EvnotorMonitoring",
            Monitors = "Monitors",
            AzureDocumentDBDatabaseName = "AzureDocumentDBDatabaseName",
            EvnotorMonitoringBlackList = "EvnotorMonitoringBlackList",
            FarmCode = "FarmCode";
        /// <summary>
        /// Equals 1,048,576 (1024 × 1024).
        /// </summary>
        public const int BlockSize = 1024 * 1024;
        /// <summary>
        /// These are static fields, not const, so any code can overwrite them at runtime and every
        /// later reader sees the new value. ServiceBusWindowsNet, AccountEndpoint and AccountKey
        /// are fragments that keep their leading dot or trailing equals sign.
        /// </summary>
        public static string
            AzureBlobStorageConnectionString = "AzureBlobStorageConnectionString",
            AzureTableStorageConnectionString = "AzureTableStorageConnectionString",
            AzureDocumentDBConnectionString = "AzureDocumentDBConnectionString",
            AzureEventHubConsumerGroupName = "AzureEventHubConsumerGroupName",
            AzureEventHubName = "AzureEventHubName",
            AzureEventHubReadConnectionString = "AzureEventHubReadConnectionString",
            AzureEventHubWriteConnectionString = "AzureEventHubWriteConnectionString",
            AzureEventHubManageConnectionString = "AzureEventHubManageConnectionString",
            BasicHttpRelayBindingNoMembership = "BasicHttpRelayBindingNoMembership",
            TokenProvider = "TokenProvider",
            ServiceBusRelay = "ServiceBusRelay",
            ServiceBusWindowsNet = ".servicebus.windows.net",
            AccountEndpoint = "AccountEndpoint=",
            AccountKey = "AccountKey=",
            Deployment = "Deployment",
            CloudMonitoring = "CloudMonitoring",
            RemoteMonitoring = "RemoteMonitoring",
            SystemConfiguration = "SystemConfiguration",
            SystemVersion = "SystemVersion",
            NotificationTracking = "NotificationTracking",
            AnimalDataCollection = "AnimalDataCollection";
        /// <summary>
        /// Each member is a distinct bit, so members combine with |. For example, Read | Write |
        /// List is 1 + 2 + 8 = 11, and None (0) means no bit is set.
        /// </summary>
        [Flags]
        public enum BlobPermissions
        {
            None = 0,
            Read = 1 << 0,
            Write = 1 << 1,
            Delete = 1 << 2,
            List = 1 << 3,
            Add = 1 << 4,
            Create = 1 << 5
        }
        /// <summary>
        /// Success is 0, so a default value of this type reads as Success.
        /// </summary>
        public enum BlobStorageCompletionStatus
        {
            Success,
            Cancelled,
            Failure
        }

        public struct TableStorage
        {
            public const string
                Any = "ANY",
                BlackList = "BlackList";
        }
    }
}
