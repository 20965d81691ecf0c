namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Contain unique identity, considering that two devices can have same names in same storage node, but not on the same node
    /// </summary>
    public class MiverelDeviceIdentity
    {
        /// <summary>
        /// A name alone can repeat across nodes, so the resize calls take the name together with
        /// the serial. Both are set once in the constructor.
        /// </summary>
        public readonly string DeviceName;
        public readonly string DeviceSerial;

        public MiverelDeviceIdentity(string name, string serial)
        {
            DeviceName = name;
            DeviceSerial = serial;
        }
    }
}
