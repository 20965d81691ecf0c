/*
 * Tells initiator session entries from ACL entries; Initiator is 0.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum SessionAndACLType
    {
        Initiator,
        ACL,
    }
}
