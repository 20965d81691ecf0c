/*
 * Session access status: AllowAll is 0 and the default, Deny is 1.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum SessionStatus
    {
        AllowAll,
        Deny,
    }
}
