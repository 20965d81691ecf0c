/*
 * Creates SYLERIX service clients from settings and sends the swapi library's log output to an
 * ILogger. The interface Create forwards to the typed Create, and the finalizer detaches the
 * logger that SetLogger installed.
 */
using Microsoft.Extensions.Logging;
using MiveRel.Service.Client.Common;
using sylerix;
using static sylerix.swapi;

namespace MiveRel.Service.Client.SYLERIX
{
    public class SYLERIXClientFactory : IMiveRelClientFactory
    {
        private LoggerProc? delLogger;

        public SYLERIXClientFactory() { }

        ~SYLERIXClientFactory()
        {
            delLogger = null;
            swapi.SetLogger(swapi.LogLevel.Debug, null);
        }

        public MiveRelSYLERIXClient Create(IMiveRelClientSettings settings)
        {
            return new MiveRelSYLERIXClient(settings);
        }

        IMiveRelServiceClient IMiveRelClientFactory.Create(IMiveRelClientSettings settings)
        {
            return Create(settings);
        }

        public void SetLogger(ILogger logger)
        {
            delLogger = (long time_ms, string source, swapi.LogLevel level, string message) => {
                // The level argument is not used, so every message is logged as Debug, prefixed
                // with its Unix-millisecond time converted to local time.
                logger.LogDebug($"{DateTimeOffset.FromUnixTimeMilliseconds(time_ms).DateTime.ToLocalTime()} {source}: {message}");
            };

            swapi.SetLogger(swapi.LogLevel.Debug, delLogger);
        }
    }
}
