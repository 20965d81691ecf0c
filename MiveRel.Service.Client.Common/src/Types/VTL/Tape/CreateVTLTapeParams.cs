namespace MiveRel.Service.Client.Common.Types.VTL.Tape
{
    /// <summary>
    /// Parameters for adding tape in VTL.
    /// </summary>

    public class CreateVTLTapeParams
    {
        /// <summary>
        /// Gets or sets a number of tapes to be added.
        /// </summary>
        public int NumberOfTapes { get; set; }
        /// <summary>
        /// Gets or sets a string with LTO-generation of tapes.
        /// </summary>
        public VTLTapeType LTOGeneration {  get; set; }
        /// <summary>
        ///  Gets or sets a string with the number of characters from 1 to 6, or empty (if you plan to specify a single tape barcode (VolSerial) when creating a tape).
        /// </summary>
        public string BarcodePrefix { get; set; } = string.Empty;
        /// <summary>
        ///  Gets or sets a string with the alias of VTL device storage slot (for not offline VTL devices only).
        /// </summary>
        public string Location { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets a number with size of tape in bytes.
        /// </summary>
        public ulong TapeSizeBytes { get; set; }
        /// <summary>
        /// Gets or sets a number with size of tape part in bytes, in case of tape spanning
        /// </summary>
        public ulong PartSizeBytes { get; set; }
    }
}
