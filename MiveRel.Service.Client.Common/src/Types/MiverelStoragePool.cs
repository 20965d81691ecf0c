using System;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Server storage entity
    /// </summary>
    [Serializable]
    public class MiverelStoragePool
    {
        /// <summary>
        /// Holds free space in bytes
        /// </summary>
        public decimal SizeRemaining { get; set; }

        /// <summary>
        /// total pool size
        /// </summary>
        public decimal Size { get; set; }

        /// <summary>
        /// path to pool on miverel host
        /// </summary>
        public string StoragePoolPath { get; set; }

        /// <summary>
        /// SizeRemaining and Size are decimal, while these two are long, so values beyond the long
        /// range fail to deserialize.
        /// </summary>
        public long DefaultDiskSizeRemaining { get; set; }

        public long DefaultDiskSize { get; set; }
        public string HostName { get; set; }
    }
}
