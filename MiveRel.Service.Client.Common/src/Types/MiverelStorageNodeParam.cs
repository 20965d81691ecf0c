using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Node plus per-device settings, as passed to AddDiskDevice and AddPartner.
    /// </summary>
    public class MiverelStorageNodeParam : MiverelStorageNode
    {
        /// <summary>
        /// Gets or sets path to device.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets priority for devices: 1- synchronization source, 2 - disaster recovery source
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// If witness is connected as the third node of the HA cluster, then only heartbeat inteface are attached to the channel.
        /// </summary>
        public bool Witness { get; set; }

        public string TargetName { get; set; }

        /// <summary>
        /// Empty by default rather than null, and the journal mode below defaults to RAM.
        /// </summary>
        public string SyncJournalPath { get; set; } = string.Empty;

        public SyncJournalMode SyncJournalMode { get; set; } = SyncJournalMode.RAM;

        /// <summary>
        /// List of channels ips -> interfaces ips
        /// </summary>
        public List<ChannelsInfo> ConnectionsToPartners { get; set; }

        /// <summary>
        /// List of partners ips -> channels ips
        /// </summary>
        public List<ChannelsInfo> ConnectionsFromPartners { get; set; }
    }

    /// <summary>
    /// One node's channel mapping: the node id, its IP and the interfaces behind it. Interfaces is
    /// null unless set.
    /// </summary>
    public class ChannelsInfo
    {
        public string NodeId { get; set; }
        public string Ip { get; set; }
        public List<MiverelInterface> Interfaces { get; set; }


    }
}
