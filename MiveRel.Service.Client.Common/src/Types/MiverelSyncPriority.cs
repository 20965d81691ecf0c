namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Unknown is 0 and marks an unset priority, distinct from Balanced at 1. The summaries require
    /// that only one HA partner in a cluster use FasterClientProcessing. The Witness summary says
    /// witness storage must be at least the size of the source in a two-node cluster, or the
    /// biggest node in a three-node cluster. Order fixes each value, so new entries belong at the
    /// end.
    /// </summary>
    public enum MiverelSyncPriority 
    {
        Unknown,
        /// <summary>
        /// default common high priority HA for the source image with this option will set all the basic parameters to work normally.
        /// </summary>
        Balanced,
        /// <summary>
        /// high priority HA for the source image with this option will set all the basic parameters in such a way that the HA would be synchronized as fast as possible, it slows down the primary image.
        /// </summary>
        FasterSynchronization,
        /// <summary>
        /// high priority HA for the source image with this option will set all the basic parameters in such a way that the source image would be as fast as possible, it slows down the HA synchronization. Only one HA partner in the cluster could have this flag set to true.
        /// </summary>
        FasterClientProcessing,
        /// <summary>
        /// lowest priority just for the safety. this HW has no ISCSI target for LUNS on it, absent in general, must be available to miverel service . and if it is present it must have at least same size with the source (2 nodes cluster case) or with the biggest node (3 nodes cluster case).
        /// </summary>
        Witness,
    }
}
