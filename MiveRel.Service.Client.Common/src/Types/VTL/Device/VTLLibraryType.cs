/*
 * Lists tape library models; values 7 and 8 match the LTO generation in each name, and 0 is no
 * member.
 */
namespace MiveRel.Service.Client.Common.Types.VTL.Device
{
    public enum VTLLibraryType
    {
        IBM_TS03584_LTO7 = 7,
        HP_MSL8096_LTO8 = 8
    }
}
