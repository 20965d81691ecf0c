using Microsoft.Extensions.Logging;

namespace MiveRel.Service.Client.Common
{
    /// <summary>
    /// Read-only view of the connection settings, implemented by MiveRelClientSettings. Timeouts
    /// are unsigned seconds. The implementation's SylerixLogger is not part of this contract.
    /// </summary>
    public interface IMiveRelClientSettings
    {
        /// <summary>
        /// Ip of server
        /// </summary>
        string Ip { get; }

        /// <summary>
        /// Communication port of the server
        /// </summary>
        int Port { get; }

        /// <summary>
        /// User name for authentication
        /// </summary>
        string Login { get; }

        /// <summary>
        /// Password for authentication
        /// </summary>
        string Password { get; }

        /// <summary>
        /// Sending connection timetout in seconds
        /// </summary>
        uint SendTimeoutInSec { get; }

        /// <summary>
        /// Receiving connection timeout in seconds
        /// </summary>
        uint ReceiveTimeoutInSec { get; }

        /// <summary>
        /// Timeout in seconds for long-run operations
        /// </summary>
        uint LongRunningOperationTimeoutInSec { get; }

        /// <summary>
        /// Custom logger
        /// </summary>
        ILogger Logger { get; }
    }
}
