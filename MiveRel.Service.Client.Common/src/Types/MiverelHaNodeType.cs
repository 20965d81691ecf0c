/*
 * Lists HA node roles; each nonzero value is a distinct power of two.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum MiverelHaNodeType
    {
        Unknown = 0,
        Sync = 1,
        Async = 2,
        Heartbeat = 4,        
        Witness = 8,
        SIS = 16
    }
}
