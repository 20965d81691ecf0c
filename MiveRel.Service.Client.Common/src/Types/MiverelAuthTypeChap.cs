/*
 * Lists CHAP authentication choices: none, one-way CHAP, or mutual CHAP.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum MiverelAuthTypeChap
    {
        None,
        Chap,
        MutualChap
    }
}
