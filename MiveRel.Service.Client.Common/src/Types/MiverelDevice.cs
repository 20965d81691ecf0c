using Newtonsoft.Json;


namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Device as reported by the server. FilePath maps to the JSON key "File". Size, SectorSize and
    /// CacheSize go through DecimalConverter, so string or null sizes still read. The nullable ints
    /// keep an absent value distinct from zero.
    /// </summary>
    public class MiverelDevice
    {
        /// <summary>
        /// FilePath holds path to device image
        /// </summary>
        [JsonProperty("File")]
        public string FilePath { get; set; }

        /// <summary>
        /// Name holds friendly device name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Id Holds device id
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Id of target holding this device
        /// </summary>
        public string TargetId { get; set; }

        /// <summary>
        /// Size holds the size of the device
        /// </summary>
        [JsonConverter(typeof(DecimalConverter))]
        public decimal Size { get; set; }

        /// <summary>
        /// Specifies the SCSI LUN of the device
        /// </summary>
        public string DeviceLUN { get; set; }

        /// <summary>
        /// Used for HA devices. Indicates the synchronization progress in percentage.
        /// </summary>
        public int? SyncPercent { get; set; }

        /// <summary>
        /// Can be used for HA devices. 
        /// If an alive HA partner is synchronizing, and another device attempts to fully synchronize from this device, 
        /// synchronous full sync will fail. To receive an asynchronous notification for this failure, please enable 
        /// IsWaitingAutosync flag.
        /// </summary>
        public bool? IsWaitingAutosync { get; set; }

        /// <summary>
        /// Can be one of Image, Tape, Changer or CD.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Block size of the device. Can be 512 or 4Kb
        /// </summary>
        [JsonConverter(typeof(DecimalConverter))]
        public decimal SectorSize { get; set; }

        /// <summary>
        /// Current device state.
        /// </summary>
        public int? State { get; set; }

        /// <summary>
        /// Holds device serial Id
        /// </summary>
        public string SerialId { get; set; }

        /// <summary>
        /// Replication factor
        /// </summary>
        public int ReplicationFactor { get; set; }

        /// <summary>
        /// Holds device parent.
        /// If new HA devices are created, this value specifies the type of HA device.
        /// Possible values are:
        /// 0 – Synchronous HA device
        /// 1 – asynchronous Image HA device
        /// 2 – asynchronous Tape HA device
        /// </summary>
        public string Parent { get; set; }

        /// <summary>
        /// Holds IP of owner node
        /// </summary>
        public string OwnerStorageIp { get; set; }

        /// <summary>
        /// Used for HA devices.
        /// </summary>
        public int? SyncStatus { get; set; }

        /// <summary>
        /// Used for HA devices in synchronous mode. Indicates the network traffic percentage to be used for synchronization
        /// </summary>
        public int? SyncTrafficShare { get; set; }

        /// <summary>
        /// For any SUPER HA node, reports the estimated time for full synchronization.
        /// </summary>
        public string EstimatedTime { get; set; }

        /// <summary>
        /// Used for HA devices in synchronous mode. For synchronizing specify the number of seconds to wait after any
        /// partner’s device went offline.
        /// Value 0 will cancel synchronization of all targets
        /// </summary>
        public int? WaitAutosynch { get; set; }

        /// <summary>
        /// Holds value of caching
        /// </summary>
        public string CacheMode { get; set; }

        /// <summary>
        /// Holds size of cache
        /// </summary>
        [JsonConverter(typeof(DecimalConverter))]
        public decimal CacheSize { get; set; }

        /// <summary>
        /// Holds type of HA node
        /// </summary>
        public MiverelHaNodeType HaNodeType { get; set; }

        /// <summary>
        /// Show is device HA
        /// </summary>
        public bool IsHaDevice { get; set; }

        public string Storage { get; set; }

        /// <summary>
        /// Reads as false when the key is absent from the payload.
        /// </summary>
        public bool MaintenanceMode { get; set; }

        /// <summary>
        /// With default Newtonsoft settings these enums read from either a number or a member name,
        /// and they are written as numbers.
        /// </summary>
        public MiverelSyncPriority SyncPriority { get; set; }

        public MiverelFailoverType FailoverType { get; set; }

        /// <summary>
        /// Paired with SyncJournalDirPath. ChangeSyncStrategy takes the same enum together with
        /// journal paths.
        /// </summary>
        public SyncJournalMode SyncJournalMode { get; set; }

        public string SyncJournalDirPath { get; set; }
        /// <summary>
        /// Disk priority, from 0 to 100, where 0 - highest priority, 100 - lowest priority
        /// </summary>
        public int Priority { get; set; }
        /// <summary>
        /// Disk header text
        /// </summary>
        public string Header { get; set; }
    }
}
