using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Per-node connection entry inside MiverelDeviceInfo. It has public fields with no defaults,
    /// so HeartbeatInterface is null unless set.
    /// </summary>
    public class MiverelDeviceConnectionConfig
    {
        public ICollection<string> HeartbeatInterface;
        public string TargetIQN;
    }
}
