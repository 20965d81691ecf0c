using MiveRel.Service.Client.Common.Types;
using MiveRel.Service.Client.Common.Types.VTL.Device;
using MiveRel.Service.Client.Common.Types.VTL.Tape;

using System.Collections.Generic;

namespace MiveRel.Service.Client.Common
{
    /// <summary>
    /// Contract for one connection to a storage server. Device calls take a name, an id or an
    /// identity object. VTL and tape calls take the parameter objects from Types.VTL.
    /// </summary>
    public interface IMiveRelServiceClient
    {
        /// <summary>
        /// Callback for long operations such as SyncHaDevice. It receives a progress value and a
        /// description. The meaning of the returned int is left to the implementation.
        /// </summary>
        public delegate int Progress(uint progress, string description);

        /// <summary>
        /// Server destination address
        /// </summary>
        string Ip { get; }
        /// <summary>
        /// Server port number
        /// </summary>
        int Port { get; }
        /// <summary>
        /// Local connection login
        /// </summary>
        string Login { get; }
        /// <summary>
        /// Miverel Chap records
        /// </summary>
        IEnumerable<MiverelChap> Chaps { get; }
        /// <summary>
        /// Adding chapter for authentification
        /// </summary>
        /// <param name="target">Name of miverel target</param>
        /// <param name="nameLocal">Local name</param>
        /// <param name="secretLocal">Secret local key phase</param>
        /// <param name="namePeer">External authentification</param>
        /// <param name="secretPeer">Secret External authentification</param>
        void AddChap(string target, string nameLocal, string secretLocal, string namePeer = "", string secretPeer = "");

        /// <summary>
        /// Removes budled Chap credentials
        /// </summary>
        void RemoveChap(string id);

        /// <summary>
        /// Names and secrets default to empty strings, not null.
        /// </summary>
        void SetHaAuthParams(string device, string partner, MiverelAuthTypeChap chapAuthType,
            string nameLocal = "", string secretLocal = "", string namePeer = "", string secretPeer = "");

        void MarkSynchronized(string device);
        /// <summary>
        /// Takes a Progress callback, so progress can be reported while the sync runs.
        /// </summary>
        void SyncHaDevice(string device, MiverelHaSyncType syncType, string source, Progress progress);

        void SetSyncPriority(string device, int syncShareInPercentage);
        /// <summary>
        /// Returns an array of partner entries, one MiverelHaPartner each.
        /// </summary>
        MiverelHaPartner[] GetHaPartners(string deviceName);
        void SwitchMaintenanceMode(string device, bool state, bool force);

        /// <summary>
        /// Adds HA partner for specific device.
        /// </summary>
        /// <param name="diskId">Disk id of node where to add HA partner.</param>
        /// <param name="mainNode">Info about main node.</param>
        /// <param name="partnersNodes">Partner nodes info.</param>
        /// <returns>Partner device info.</returns>
        MiverelDevice AddPartner(string diskId, MiverelStorageNodeParam mainNode, MiverelStorageNodeParam[] partnersNodes, bool majorityFailoverStrategy = false);

        /// <summary>
        /// Removes HA partner for specific device.
        /// </summary>
        /// <param name="deviceName">Device name.</param>
        /// <param name="targetNames">Names of partner targets to remove.</param>
        /// <param name="removeData"></param>
        void RemoveHaPartner(string deviceName, string[] targetNames, bool removeData = false);

        IEnumerable<MiverelTarget> GetTargets();

        IEnumerable<MiverelDevice> GetDevices();

        MiverelStorageInfo GetStorageInfo();

        MiverelStorageNodeLicense GetStorageNodeLicenseInfo();

        /// <summary>
        /// Both resize calls take a MiverelDeviceIdentity, because a name alone can repeat across
        /// nodes. Success is reported as a bool.
        /// </summary>
        bool ExtendSizeDisk(long newDiskSize, MiverelDeviceIdentity deviceIdentity);

        bool ShrinkSizeDisk(long newDiskSize, MiverelDeviceIdentity deviceIdentity);

        /// <summary>
        /// The partner is addressed by target IQN and device name. Each channel is given as an IP,
        /// a port and a type.
        /// </summary>
        void AddHaPartnerChannels(DeviceIdentity partnerDeviceIdentity, IEnumerable<HaCommunicationChannels> partnerChannels);

        void RemoveHaPartnerChannels(DeviceIdentity partnerDeviceIdentity, IEnumerable<HaCommunicationChannels> partnerChannels);

        /// <summary>
        /// completely defaults to false here, while RemoveDevice defaults it to true, so check
        /// which default a call relies on.
        /// </summary>
        bool RemoveStorage(string targetAlias, bool completely = false);

        /// <summary>
        /// Remove device configuration
        /// </summary>
        /// <param name="deviceName">device name to remove</param>
        /// <param name="completely">remove data too</param>
        bool RemoveDevice(string deviceName, bool completely = true);

		/// <summary>
		/// Registers new device in MiveRel and creates necessary config file.
		/// </summary>
		/// <param name="diskName">Device name.</param>
		/// <param name="path">Path to .img file.</param>
		/// <param name="diskSizeBytes">Size of device.</param>
		/// <param name="targetStorageNodes">All the nodes to create device on.</param>
		/// <param name="cacheMode">MiveRel disk caching mode.</param>
		/// <param name="cahceSize">MiveRel disk cache.</param>
		/// <returns>New device info.</returns>
		MiverelDeviceInfo AddDiskDevice(string diskName, string path, decimal diskSizeBytes, IEnumerable<MiverelStorageNodeParam> targetStorageNodes
                     , CacheMode cacheMode, decimal cahceSize, BlockSize blockSize = BlockSize.Size512, SyncJournalMode syncJournalMode = SyncJournalMode.RAM, bool majorityFailoverStrategy = false);

		/// <summary>
		/// Gets free physical space available for creating new devices.
		/// </summary>
		/// <returns>Total and free space.</returns>
		NodeSpaceInfo GetMiverelNodeFreeSpace();

        /// <summary>
        /// Gets information about Miverel server sync interfaces.
        /// </summary>
        IEnumerable<ActiveSyncInterface> GetMiverelNodeInterfaces();

        /// <summary>
        /// Gets information about Miverel server storage IP aliases.
        /// </summary>
        IEnumerable<IpAliaseInfo> GetStorageNodeIpAliases();

        /// <summary>
        /// MiverelStorageNode does not override equality, so the dictionary matches keys by
        /// reference.
        /// </summary>
        bool RemoveDeviceFolders(Dictionary<MiverelStorageNode, string> storageNodes, string targetAlias);

        /// <summary>
        /// Install license on host
        /// </summary>
        /// <param name="filePath"></param>
        bool SetLicense(string filePath);

        /// <summary>
        /// Remove license on host
        /// </summary>
        bool RemoveLicense();

        /// <summary>
        /// Gets information about license file based on file path of license
        /// </summary>
        /// <param name="filePath"></param>
        LicenseFileInfo GetLicenseFileInfo(string filePath);

        /// <summary>
        /// Sets path to Miverel storage pool. If path is null or empty — default path will be used
        /// </summary>
        /// <param name="storagePoolPath"></param>
        string SetStoragePoolPath(string storagePoolPath);

        /// <summary>
        /// Add ACL for target and deny source
        /// </summary>
        /// <param name="tagret"></param>
        /// <param name="source"></param>
        void AddDenyACL(string tagret, string source);

        /// <summary>
        /// RemoveACL and UpdateACL address an entry by id, while AddDenyACL takes a target and a
        /// source.
        /// </summary>
        void RemoveACL(string id);

        void UpdateACL(string id, bool allow);

        void ChangeSyncStrategy(string device, SyncJournalMode mode, string[] paths);

        /// <summary>
        /// Returns the created device as MiverelVtlDevice, with slot and tape information.
        /// </summary>
        MiverelVtlDevice CreateVTL(CreateVTLParams createVTLParams);
        bool DeleteVTL(RemoveVTLParams removeVTLParams);

        /// <summary>
        /// The VTL is named directly; the count, generation, barcode prefix and sizes come in the
        /// params object.
        /// </summary>
        void AddTapes(string vtlDeviceName, CreateVTLTapeParams tape);

        void DeleteTape(VTLTapeDeleteParams deleteTapeParams);

        void WriteProtectOfTape(VTLTapeChangeProtectParams changeTapeProtectionParams);

        /// <summary>
        /// This function removes media from a slot or drive to I-E port.
        /// Available for VTL or Active Blade devices
        /// </summary>
        /// <param name="vtlDeviceName">One of: vtlID, vtlName, deviceID, deviceName,
        /// Active Blade Target ID</param>
        /// <param name="barcode">Barcode of tape</param>
        void RemoveVtlTape(string vtlDeviceName, string barcode = null, int slot = -1);

        /// <summary>
        /// This function inserts empty tape into the existing VTL.
        /// Available only for VTL devices
        /// </summary>
        /// <param name="vtlDeviceName">One of: vtlID, vtlName, deviceID, deviceName,
        /// Active Blade Target ID</param>
        /// <param name="barcode">Barcode of tape if it exists</param>
        /// <param name="slot">Slot of device where tape barcode is specified</param>
        void InsertVtlTape(string vtlDeviceName, string barcode = null, int slot = -1, string pathDirTapesLocation = null);

    }
}
