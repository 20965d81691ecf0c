namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// A single storage IP alias, as returned by GetStorageNodeIpAliases.
    /// </summary>
    public class IpAliaseInfo
    {
        /// <summary>
        /// Gets a new IP alias
        /// </summary>
        public string IpAddress { get; set; }
    }
}
