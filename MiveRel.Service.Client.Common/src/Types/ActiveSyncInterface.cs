namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Represents ip address of active synchronization interface
    /// </summary>
    public class ActiveSyncInterface
    {
        /// <summary>
        /// Ip address of estabilish interface
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Port for connection
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Mask of subnet of ip
        /// </summary>
        public string SubnetMask { get; set; }

        /// <summary>
        /// Mac address of interface
        /// </summary>
        public string MacAddress { get; set; }
    }
}
