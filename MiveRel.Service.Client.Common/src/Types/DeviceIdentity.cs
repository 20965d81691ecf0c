/*
 * Immutable pair that names a device by its target IQN and device name.
 */
namespace MiveRel.Service.Client.Common.Types
{
	public class DeviceIdentity
	{
		public readonly string TargetIqn;
		public readonly string DeviceName;

		public DeviceIdentity(string targetIqn, string deviceName)
		{
			TargetIqn = targetIqn;
			DeviceName = deviceName;
		}
	}
}
