/*
 * Lists LTO tape generations numbered from 0, so LTO1 is 0 and LTO8 is 7.
 */
namespace MiveRel.Service.Client.Common.Types.VTL.Tape
{
    public enum VTLTapeType
    {
        LTO1,
        LTO2,
        LTO3,
        LTO4,
        LTO5,
        LTO6,
        LTO7,
        LTO8
    }
}
