using Microsoft.Extensions.Logging;

namespace MiveRel.Service.Client.Common
{
    /// <summary>
    /// Builds service clients. SetLogger sets a logger on the factory, and the settings passed to
    /// Create carry their own Logger.
    /// </summary>
    public interface IMiveRelClientFactory
    {
        /// <summary>
        /// Creates a new MiveRel server client using client setting specified
        /// </summary>
        /// <param name="settings"><see cref="IMiveRelClientSettings"/> used for tcp connection</param>
        IMiveRelServiceClient Create(IMiveRelClientSettings settings);
        void SetLogger(ILogger logger);
    }
}
