/*
 * Lists interface roles; UNKNOWN is 3, so a zeroed value reads SYNC, not UNKNOWN.
 */
namespace MiveRel.Service.Client.Common.Types
{
    [System.Serializable]
    public enum SyncInterfaceType
    {
        SYNC, HEARTBEAT, ISCSI, UNKNOWN
    }
}
