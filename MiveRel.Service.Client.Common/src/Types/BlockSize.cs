namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Possible block size for miverel devices
    /// </summary>
    public enum BlockSize
    {
        /// <summary>
        /// Block size 512 bytes
        /// </summary>
        Size512 = 512,

        /// <summary>
        /// Block size 4096 bytes
        /// </summary>
        Size4096 = 4096
    }
}
