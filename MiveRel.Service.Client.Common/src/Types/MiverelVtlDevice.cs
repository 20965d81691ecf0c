using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Slot counts for a VTL. MiverelVtlDevice extends MiverelDevice, so its JSON carries all
    /// device fields plus slots and tapes. Both tape lists start empty, so they stay empty rather
    /// than null when their key is absent. The lowercase tape property names are written as they
    /// stand when serialized.
    /// </summary>
    public class MiverelVtlDeviceSlots
    {
        /// <summary>
        /// Total storage slots can be used in VTL.
        /// </summary>
        public int StorageSlots { get; set; }

        /// <summary>
        /// Total transport slots can be used in VTL.
        /// </summary>
        public int TransportSlots { get; set; }

        /// <summary>
        /// Total drive slots can be used in VTL.
        /// </summary>
        public int DriveSlots { get; set; }

        /// <summary>
        /// Total import/export slots can be used in VTL.
        /// </summary>
        public int ImportExportSlots { get; set; }

        /// <summary>
        /// Free slots available for adding.
        /// </summary>
        public int AvailableSlots { get; set; }
    }

    /// <summary>
    /// Represents VTL device.
    /// </summary>
    public class MiverelVtlDevice : MiverelDevice
    {
        /// <summary>
        /// Contains information about slots used in the VTL.
        /// </summary>
        public MiverelVtlDeviceSlots Slots { get; set; }

        /// <summary>
        /// Total tapes in the VTL.
        /// </summary>
        public int Tapes { get; set; }

        /// <summary>
        /// Represents VTL type.
        /// </summary>
        public int DriveType { get; set; }

        /// <summary>
        /// Total capacity taken by the tapes in bytes.
        /// </summary>
        public long UsedCapacity { get; set; }

        /// <summary>
        /// Contains list of all tapes in the storage slot. For successfully processed command the list must contain no items.
        /// </summary>
        public List<MiverelVtlTapesInfo> tapesInfo { get; set; } = new List<MiverelVtlTapesInfo>();

        /// <summary>
        /// Contains list of all tapes in the offline shelf. For successfully processed command the list must contain no items.
        /// </summary>
        public List<MiverelVtlTapesInfo> offlineShelves { get; set; } = new List<MiverelVtlTapesInfo>();
    }

    /// <summary>
    /// Represents tapes.
    /// </summary>
    public class MiverelVtlTapesInfo
    {
        /// <summary>
        /// Location of the tape in the VTL. Currently only empty
        /// string “” value is used.
        /// </summary>
        public string location { get; set; }

        /// <summary>
        /// Barcode of the tape. It shall contain no more than 6
        /// characters.
        /// </summary>
        public string barcode { get; set; }

        /// <summary>
        /// Tape model type.
        /// ["LTO 0" | "LTO 1" | "LTO 2 " | "LTO 3" | "LTO 4" | "LTO M7" | "LTO 5" | "LTO 6" | "LTO 7" | "LTO 8" | "LTO 9"]
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Amount of capacity that is currently used.
        /// </summary>
        public string used { get; set; }

        /// <summary>
        /// Size of the tape.
        /// </summary>
        public string size { get; set; }

        /// <summary>
        /// Flag, defining with what deduplication type the tape is used.
        /// </summary>
        public bool deduplication { get; set; }

        /// <summary>
        /// Deduplication ratio.
        /// </summary>
        public string dedupRatio { get; set; }

        /// <summary>
        /// Write protection flag, that notifies if this tape has write protection.
        /// </summary>

        public bool writeProtected { get; set; }

        /// <summary>
        /// Path to the tape image on server.
        /// </summary>
        public string path { get; set; }
    }
}
