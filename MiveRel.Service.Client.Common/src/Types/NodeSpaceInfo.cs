using System;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Returned by GetMiverelNodeFreeSpace. It is marked Serializable, as is the
    /// MiverelStoragePool it holds.
    /// </summary>
    [Serializable]
    public class NodeSpaceInfo
    {
        /// <summary>
        /// Cache size in megabytes
        /// </summary>
        public decimal AvailableCacheSizeMb0 { get; set; }

        /// <summary>
        /// Holds information about storage space
        /// </summary>
        public MiverelStoragePool StoragePool { get; set; }
    }
}
