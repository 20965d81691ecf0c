/*
 * One partner entry from GetHaPartners, holding its heartbeat and sync interfaces and sync
 * progress.
 */
using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    public class MiverelHaPartner
    {
        public List<MiverelInterface> HeartbeatInterfaces { get; set; }

        public List<MiverelInterface> SyncInterfaces { get; set; }

        public MiverelHaNodeType HaNodeType { get; set; }

        /// <summary>
        /// Target and Priority are public fields, unlike the other members.
        /// </summary>
        public string Target;

        public int SyncPercent { get; set; }

        public int SyncStatus { get; set; }

        public int Priority;
    }
}
