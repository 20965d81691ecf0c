// Makes a 64 MiB disk on one storage node, lists the node's targets, then removes the disk.
using Microsoft.Extensions.Logging;
using MiveRel.Service.Client.Common;
using MiveRel.Service.Client.Common.Types;
using MiveRel.Service.Client.SYLERIX;

// Only warnings and errors reach the console, each on one line.
using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
var settings = new MiveRelClientSettings
{
    Ip = "127.0.0.1", Port = 3261, Login = "root", Password = "miverel",
    SendTimeoutInSec = 10, ReceiveTimeoutInSec = 20, LongRunningOperationTimeoutInSec = 600,
    Logger = loggerFactory.CreateLogger("client")
};
var client = new SYLERIXClientFactory().Create(settings);

// The node reuses the client's address and credentials, so the disk goes on the same server the
// client talks to.
var node = new MiverelStorageNodeParam { Ip = settings.Ip, Port = settings.Port, Login = settings.Login, Password = settings.Password, Path = @"C:\pool", SyncInterfaces = [] };
// The size is 64 * 1024 * 1024 = 67,108,864 bytes, and no cache is set, with a cache size of 0.
var disk = client.AddDiskDevice("exampledisk", node.Path, 64 * 1024 * 1024, [node], CacheMode.None, 0);
Console.WriteLine($"Disk made: {disk.DeviceName} (serial {disk.DeviceSerial}), target {disk.TargetAlias}");

// A target may have no device, so ?. prints empty name and size.
foreach (var target in client.GetTargets())
    Console.WriteLine($"Target {target.Alias}: {target.Name}, device {target.Device?.Name} of {target.Device?.Size} bytes");

// Removes by the alias from AddDiskDevice and deletes the data too.
Console.WriteLine($"Storage removed: {client.RemoveStorage(disk.TargetAlias, removeDataFromDisk: true)}");
