namespace MiveRel.Service.Client.Common.Types.VTL.Tape
{
    /// <summary>
    /// Parameters for deleting tape from VTL.
    /// </summary>
    public class VTLTapeDeleteParams
    {
        /// <summary>
        /// Gets or sets a string with alias (VtlId) of the VTL device from which the tape will be deleted.
        /// </summary>
        public string VtlId { get; set; }
        /// <summary>
        /// Gets or sets a string with barcode of the tape that will be deleted.
        /// </summary>
        public string BarcodeOfTape { get; set; }
        /// <summary>
        /// Gets or sets a boolean deciding whether the tape image files will be removed from VTL device path.
        /// </summary>
        public bool DeleteFiles { get; set; } = true;
        /// <summary>
        /// Gets or sets a boolean deciding whether the tape will be deleted from VTL device configuration without deleting the tape image file.
        /// </summary>
        public bool Forget { get; set; } = false;
        /// <summary>
        /// Gets or sets a boolean deciding whether the all tapes from the list will be deleted from cloud.
        /// </summary>
        public bool DeleteFromCloud { get; set; } = false;
    }
}
