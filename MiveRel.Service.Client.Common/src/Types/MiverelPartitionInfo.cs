using MiveRel.Service.Client.Common;

using System;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// PartitionNumber and Size have no DecimalConverter and use the serializer's default decimal
    /// handling. There, a JSON null or a non-numeric string fails instead of reading as zero.
    /// </summary>
    public class MiverelPartitionInfo
    {
        /// <summary>
        /// Partition unique Id
        /// </summary>
        public string ObjectId { get; set; }

        /// <summary>
        /// Partition unique GUID
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Partition disk Id
        /// </summary>
        public string DiskId { get; set; }

        /// <summary>
        /// Partition number
        /// </summary>
        public decimal PartitionNumber { get; set; }

        /// <summary>
        /// Partition size
        /// </summary>
        public decimal Size { get; set; }
    }
}
