namespace MiveRel.Service.Client.Common.Types.VTL.Device
{
    /// <summary>
    /// Input to DeleteVTL. RemoveFiles defaults to false, while VTLTapeDeleteParams.DeleteFiles
    /// defaults to true.
    /// </summary>
    public class RemoveVTLParams
    {
        /// <summary>
        /// Gets or sets a string with alias (VtlId) of the VTL device to remove.
        /// </summary>
        public string VTLId { get; set; }
        /// <summary>
        /// Gets or sets a boolean deciding whether the VTL device storage file is to be removed.
        /// </summary>
        public bool RemoveFiles { get; set; }
    }
}
