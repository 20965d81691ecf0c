namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// One sync or heartbeat endpoint. IsDown defaults to false, so an interface whose flag is
    /// absent reads as up.
    /// </summary>
    public class MiverelInterface
    {
        /// <summary>
        /// Contain name of appliance
        /// </summary>
        public string ApplianceName { get; set; }

        /// <summary>
        /// Holds type of miverel interface.
        /// </summary>
        public SyncInterfaceType Type { get; set; }

        /// <summary>
        /// Holds target name.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// Holds ip of interface.
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// Holds port of sync interface.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Is interface works
        /// </summary>
        public bool IsDown { get; set; }
    }
}
