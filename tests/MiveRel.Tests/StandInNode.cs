using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MiveRel.Service.Client.Common;
using MiveRel.Service.Client.Common.Types;
using MiveRel.Service.Client.SYLERIX;

namespace MiveRel.Tests;

/// <summary>Clients of the stand-in node (stubs/swapi), one node address for each test class.</summary>
static class StandInNode
{
    // One factory for the whole run: its finalizer would drop the native logger.
    public static readonly SYLERIXClientFactory Factory = new();
    public static readonly ListLogger Log = new();

    public static MiveRelClientSettings Settings(string ip, string password = "miverel") => new()
    {
        Ip = ip, Port = 3261, Login = "root", Password = password, Logger = Log,
        SendTimeoutInSec = 5, ReceiveTimeoutInSec = 5, LongRunningOperationTimeoutInSec = 5
    };

    public static MiveRelSYLERIXClient Client(string ip) => Factory.Create(Settings(ip));

    public static sylerix.Server Server(string ip) => new($"{ip}:3261");

    /// <summary>A folder of this run on the node, in the node's drive form.</summary>
    public static string Folder(string name) => $@"C:\run{Environment.ProcessId}\{name}";

    public static MiverelStorageNodeParam Node(string ip, string folder, int priority = 0) => new()
    {
        Ip = ip, Port = 3261, Login = "root", Password = "miverel", Path = Folder(folder), Priority = priority,
        TargetName = $"iqn.2008-08.com.miverelsoftware:{ip}-{folder}", SyncInterfaces = [],
        ConnectionsToPartners = [], ConnectionsFromPartners = []
    };
}

class ListLogger : ILogger
{
    public readonly ConcurrentQueue<string> Lines = new();
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        => Lines.Enqueue(formatter(state, exception));
}
