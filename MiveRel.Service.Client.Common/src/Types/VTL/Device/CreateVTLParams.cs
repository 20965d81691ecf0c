namespace MiveRel.Service.Client.Common.Types.VTL.Device
{
	/// <summary>
	/// Input to CreateVTL. Nothing is defaulted: the strings start null, LibraryType starts at its
	/// zero value, and FillStorageSlotsWithEmptyTapes starts false.
	/// </summary>
	public class CreateVTLParams
	{
		/// <summary>
		/// Gets or sets a string with name of the VTL device to be created.
		/// </summary>
		public string DeviceName { get; set; }
		/// <summary>
		///Gets or sets a string with the “IQN” value of the VTL device to be created.
		/// </summary>
		public string IQN { get; set; }
        /// <summary>
        /// Gets or sets a string with the folder path where VTL drive tapes will be located.
        /// </summary>
        public string VolumeLocation { get; set; }
        /// <summary>
        /// Gets or sets a VTLLibraryType value with the type of library for the VTL device to be created.
        /// </summary>
        public VTLLibraryType LibraryType {  get; set; }
		/// <summary>
		/// Gets or sets a boolean deciding whether new VTL device will be filled with empty tapes or not.
		/// </summary>
		public bool FillStorageSlotsWithEmptyTapes { get; set; }
	}
}
