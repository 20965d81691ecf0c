/*
 * Kind of HA channel. Sync is the zero default.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum HaChannelType
    {
        Sync,
        Heartbeat
    }
}
