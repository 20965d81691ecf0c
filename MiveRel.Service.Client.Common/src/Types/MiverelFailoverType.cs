namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Unknown sits last with value 2, so the default value 0 is Heartbeat, not Unknown. The text
    /// saying Unknown is used by default holds only when it is assigned explicitly.
    /// </summary>
    public enum MiverelFailoverType
    {
        /// <summary>
        /// node majority - cluster works with two nodes
        /// heartbeat - cluster works with three or more nodes
        /// default failover_2
        /// </summary>
        Heartbeat,
        /// <summary>
        /// node majority - cluster works with two nodes
        /// heartbeat - cluster works with three or more nodes
        /// default failover_2
        /// </summary>
        NodeMajority,
        /// <summary>
        /// unknown - used by default
        /// </summary>
        Unknown
    }
}
