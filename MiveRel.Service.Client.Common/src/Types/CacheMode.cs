namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Miverel device cache mode
    /// </summary>
    public enum CacheMode
    {
        /// <summary>
        /// No cached is enabled.
        /// </summary>
        None = 0,

        /// <summary>
        /// Miverel server just creates cache in DISK,
        /// disk memory range is specified in MB.
        /// </summary>
        WriteBack = 1,

        /// <summary>
        /// Miverel caches storage volume to storage volume.
        /// Searching cache-files on SSD, cache-files updated/created on SSD too.
        /// </summary>
        WriteThrough = 2
    }
}
