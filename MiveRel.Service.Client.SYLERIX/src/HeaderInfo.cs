/*
 * Holds what header parsing produces: a serial id and the partner targets it found.
 */
using MiveRel.Service.Client.Common.Types;

namespace MiveRel.Service.Client.SYLERIX;

public class HeaderInfo
{
    public string SerialId { get; set; } = string.Empty;
    public List<MiverelTarget> Partners { get; set; } = [];
}
