/*
 * Lists device cache modes; NONE is 0, so it is the default when unset.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum MiverelDeviceCacheMode
    {
        NONE,        
        WB,
        WT
    }
}
