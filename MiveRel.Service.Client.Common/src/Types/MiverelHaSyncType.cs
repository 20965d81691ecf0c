/*
 * Lists HA synchronization requests; the comment above each member after Unknown names the
 * hasync_rcc code it is paired with.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum MiverelHaSyncType
    {
        /// <summary>
        /// Unknown is 0, so an unset value reads as Unknown.
        /// </summary>
        Unknown,
        // hasync_rcc_imagefile
        Full,
        // hasync_rcc_hash
        Fast,
        // hasync_rcc_hash_copyzeros
        Clear,
        // hasync_rcc_sync_stop
        Stop,
        // hasync_rcc_snapshot
        Snapshot,
        // hasync_rcc_imagefile_snapshot
        FullSnapshot,
        // hasync_rcc_imagefile_hash
        FullHash
    }
}
