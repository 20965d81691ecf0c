/*
 * Lists session protocols; ISCSI is the only member, with value 0.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum SessionProtocol
    {
        ISCSI
    }
}
