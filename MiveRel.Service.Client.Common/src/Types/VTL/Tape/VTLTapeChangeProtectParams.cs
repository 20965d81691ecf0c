namespace MiveRel.Service.Client.Common.Types.VTL.Tape
{
    /// <summary>
    /// Parameters for changing write protection of a tape in VTL.
    /// </summary>
    public class VTLTapeChangeProtectParams
    {
        /// <summary>
        /// Gets or sets a string with alias (VtlId) of the VTL device that holds the tape.
        /// </summary>
        public string VtlId { get; set; }
        /// <summary>
        /// Gets or sets a string with barcode of the tape.
        /// </summary>
        public string BarcodeOfTape { get; set; }
        /// <summary>
        /// Gets or sets a boolean deciding whether the tape will be write protected.
        /// </summary>
        public bool Protect { get; set; }
    }
}
