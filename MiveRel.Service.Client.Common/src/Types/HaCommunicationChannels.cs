/*
 * Immutable IP, port and type of one HA channel. Because the port is a ushort, it is limited to
 * 0–65535.
 */
namespace MiveRel.Service.Client.Common.Types
{
	public class HaCommunicationChannels
	{
		public readonly string Ip;
		public readonly ushort Port;
		public readonly HaChannelType ChannelType;

		public HaCommunicationChannels(string ip, ushort port, HaChannelType channelType)
		{
			Ip = ip;
			Port = port;
			ChannelType = channelType;
		}
	}
}
