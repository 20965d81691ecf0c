/*
 * Result of GetStorageInfo, keeping regular targets and VTL targets in separate lists.
 */
using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    public class MiverelStorageInfo
    {
        public List<MiverelTarget> Targets { get; set; }

        public List<MiverelTarget> VtlTargets { get; set; }
    }
}
