using Microsoft.Extensions.Logging;

namespace MiveRel.Service.Client.Common
{
    /// <summary>
    /// Mutable implementation of IMiveRelClientSettings. The timeouts are unsigned seconds, so
    /// negative values cannot be stored.
    /// </summary>
    public class MiveRelClientSettings : IMiveRelClientSettings
    {
        public string Ip { get; set; }

        public int Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public ILogger Logger { get; set; }

        /// <summary>
        /// Not part of IMiveRelClientSettings, so it is reachable only through this concrete type.
        /// </summary>
        public ILogger SylerixLogger { get; set; }

        public uint SendTimeoutInSec { get; set; }

        public uint ReceiveTimeoutInSec { get; set; }

        /// <summary>
        /// Gets/sets a timeout in seconds for operations that may be long by its nature. E.g., rmdir.
        /// </summary>
        public uint LongRunningOperationTimeoutInSec { get; set; }
    }
}
