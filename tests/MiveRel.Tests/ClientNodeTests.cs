/*
 * Drives MiveRelSYLERIXClient against a node on a loopback address, one address per test class,
 * through the StandInNode helpers Client, Factory, Settings, Server, Node and Folder. The tests
 * cover connecting and logging, credential errors, CHAP records, adding, resizing and removing
 * disks, initiator ACLs, and the node's pool, interfaces and licence. Each disk test adds a disk
 * under its own alias and ends by removing it with RemoveStorage.
 */
using System.Security.Authentication;
using MiveRel.Service.Client.Common.Exceptions;
using MiveRel.Service.Client.Common.Types;
using MiveRel.Service.Client.SYLERIX;
using static MiveRel.Tests.StandInNode;

namespace MiveRel.Tests;

public class ConnectTests
{
    const string Ip = "127.0.0.11";

    [Fact]
    public void ConnectsAndNativeLogReachesTheLogger()
    {
        var logger = new ListLogger();
        Factory.SetLogger(logger);
        Assert.Empty(Client(Ip).GetDevices());
        Assert.Contains(logger.Lines, l => l.Contains("swapi-stub: SwGetDevices [127.0.0.11]"));
    }

    [Fact]
    public void RefusedLoginAndEmptyPasswordAreCredentialErrors()
    {
        // A wrong password only has to carry the server's rejection text, while an empty password
        // must give exactly "Password is empty.". Both surface as InvalidCredentialException when
        // GetDevices is called.
        var refused = Assert.Throws<InvalidCredentialException>(() => Factory.Create(Settings(Ip, "wrong")).GetDevices());
        Assert.Contains("Command rejected by the server", refused.Message);
        var empty = Assert.Throws<InvalidCredentialException>(() => Factory.Create(Settings(Ip, "")).GetDevices());
        Assert.Equal("Password is empty.", empty.Message);
    }
}

public class ChapTests
{
    [Fact]
    public void AddsListsAndRemovesChapRecords()
    {
        var client = Client("127.0.0.12");
        // The arguments are target, local name, local secret, peer name and peer secret. Only the
        // target and the two names are read back, not the secrets.
        client.AddChap("iqn.target", "user", "secret12345678", "peer", "peersecret1234");
        var chap = Assert.Single(client.Chaps);
        Assert.Equal(("iqn.target", "user", "peer"), (chap.Target, chap.NameLocal, chap.NamePeer));

        client.RemoveChap(chap.Id);
        Assert.Empty(client.Chaps);
        // xUnit's Assert.Throws matches the exact type, so removing an id that is already gone
        // must throw Exception itself, not a subclass.
        Assert.Throws<Exception>(() => client.RemoveChap(chap.Id));
    }
}

public class DiskTests
{
    const string Ip = "127.0.0.13";
    readonly MiveRelSYLERIXClient client = Client(Ip);

    /// <summary>
    /// Adds an 8 MiB single-node disk in the disks folder, with write-back cache and 4096-byte
    /// sectors. The cache argument 16 reads back as a CacheSize of 16 * 1024 * 1024, so it is
    /// counted in MiB.
    /// </summary>
    MiverelDeviceInfo AddDisk(string name) =>
        client.AddDiskDevice(name, Folder("disks"), 8 * 1024 * 1024, [Node(Ip, "disks")], CacheMode.WriteBack, 16, BlockSize.Size4096);

    [Fact]
    public void DiskOnOneNodeIsListedAndRemoved()
    {
        var info = AddDisk("inventory");
        Assert.Equal("inventory", info.TargetAlias);
        var target = Assert.Single(client.GetTargets(), t => t.Alias == "inventory");
        Assert.Equal($"iqn.2008-08.com.miverelsoftware:{Ip}-inventory", target.Name);
        Assert.Equal(info.DevicesConnectionConfig.Single().TargetIQN, target.Name);
        // Expected values are size 8388608, sector 4096, WriteBack shown as "WB" and cache
        // 16777216. The image file is <folder>\inventory.img.
        Assert.Equal((8m * 1024 * 1024, 4096m, "WB", 16m * 1024 * 1024), (target.Device.Size, target.Device.SectorSize, target.Device.CacheMode, target.Device.CacheSize));
        Assert.Equal($@"{Folder("disks")}\inventory.img", target.Device.FilePath);
        Assert.Contains(client.GetDevices(), d => d.Name == "inventory" && d.SerialId == info.DeviceSerial);
        Assert.Contains(client.GetStorageInfo().Targets, t => t.Alias == "inventory");

        Assert.True(client.RemoveStorage("inventory", removeDataFromDisk: true));
        Assert.DoesNotContain(client.GetTargets(), t => t.Alias == "inventory");
        Assert.DoesNotContain(client.GetDevices(), d => d.Name == "inventory");
    }

    [Fact]
    public void NodeCountsOtherThanOneToThreeAreRefused()
    {
        // Zero nodes and four nodes are both refused with NotSupportedException. The other tests
        // use one to three nodes.
        Assert.Throws<NotSupportedException>(() => client.AddDiskDevice("none", "", 1024, [], CacheMode.None, 0));
        Assert.Throws<NotSupportedException>(() => client.AddDiskDevice("four", "", 1024,
            [Node(Ip, "a"), Node(Ip, "b"), Node(Ip, "c"), Node(Ip, "d")], CacheMode.None, 0));
    }

    [Fact]
    public void ResizesADisk()
    {
        var info = AddDisk("resized");
        // Sizes are new totals, not deltas: extending the 8 MiB disk with 16 MiB gives 16 MiB, and
        // shrinking with 4 MiB gives 4 MiB, not 12. The device is picked by the name and serial
        // from the add result.
        client.ExtendSizeDisk(16 * 1024 * 1024, new MiverelDeviceIdentity(info.DeviceName, info.DeviceSerial));
        Assert.Equal(16m * 1024 * 1024, client.GetDevices().Single(d => d.Name == "resized").Size);
        client.ShrinkSizeDisk(4 * 1024 * 1024, new MiverelDeviceIdentity(info.DeviceName, info.DeviceSerial));
        Assert.Equal(4m * 1024 * 1024, client.GetDevices().Single(d => d.Name == "resized").Size);
        client.RemoveStorage("resized", true);
    }

    [Fact]
    public void RemovesADeviceAndUnknownNamesGiveFalse()
    {
        AddDisk("plain");
        // RemoveDevice takes only the device and leaves the plain target in place, which the later
        // calls use. Removing the same name again gives false rather than throwing.
        Assert.True(client.RemoveDevice("plain"));
        Assert.DoesNotContain(client.GetDevices(), d => d.Name == "plain");
        Assert.False(client.RemoveDevice("plain"));
        Assert.False(client.RemoveStorage("no-such-target", true));
        Assert.Throws<NotSupportedException>(() => client.RemoveDeviceFolders([], "plain"));
        // On the target that lost its device, RemoveStorage throws with "does not have a device".
        // The next line still expects that target to be gone.
        Assert.Contains("does not have a device", Assert.Throws<Exception>(() => client.RemoveStorage("plain", false)).Message);
        Assert.DoesNotContain(client.GetTargets(), t => t.Alias == "plain");

        AddDisk("twin");
        // A second target aliased "Twin", with its own IQN and device, is made directly on the
        // server. The server object is disposed before the client carries on.
        using (var server = Server(Ip))
            server.AttachDevice(server.CreateTarget("Twin", "iqn.2008-08.com.miverelsoftware:other-twin").alias,
                server.CreateImageFileDevice(1024 * 1024, "Twin", Folder("disks")).name);
        // Removing "twin" must leave "Twin" in place, so the two aliases are told apart by case.
        // The filter below ignores case only to gather both spellings.
        Assert.True(client.RemoveStorage("twin", true));
        Assert.Equal(["Twin"], client.GetTargets().Select(t => t.Alias).Where(a => a.Equals("twin", StringComparison.OrdinalIgnoreCase)));
        client.RemoveStorage("Twin", true);
    }

    [Fact]
    public void DeniesAllowsAndRemovesAnInitiator()
    {
        AddDisk("guarded");
        var name = client.GetTargets().Single(t => t.Alias == "guarded").Name;
        // Returns the target's only ACL-type entry, or null once none is left. SingleOrDefault
        // throws if there are two.
        SessionAndACL Acl() => client.GetTargets().Single(t => t.Alias == "guarded").SessionAndACLs.SingleOrDefault(s => s.Type == SessionAndACLType.ACL);

        client.AddDenyACL(name, "iqn.1991-05.com.example:host");
        var rule = Acl();
        Assert.Equal(("iqn.1991-05.com.example:host", SessionStatus.Deny), (rule.Initiator, rule.Status));
        // Updating with allow set turns the Deny rule into AllowAll under the same id.
        client.UpdateACL(rule.Id, allow: true);
        Assert.Equal(SessionStatus.AllowAll, Acl().Status);
        client.RemoveACL(rule.Id);
        Assert.Null(Acl());
        client.RemoveStorage("guarded", true);
    }
}

public class NodeFactsTests
{
    const string Ip = "127.0.0.14";
    readonly MiveRelSYLERIXClient client = Client(Ip);

    [Fact]
    public void ReportsPoolInterfacesAndAliases()
    {
        // SetStoragePoolPath returns the path now in force. Given an empty string, it returns
        // C:\StoragePool instead, as the last line checks.
        Assert.Equal(Folder("pool"), client.SetStoragePoolPath(Folder("pool")));
        var space = client.GetMiverelNodeFreeSpace();
        Assert.Equal(Folder("pool"), space.StoragePool.StoragePoolPath);
        // The pool size must be positive, and the remaining space no larger than the size. The
        // host name is this machine's.
        Assert.True(space.StoragePool.Size > 0 && space.StoragePool.SizeRemaining <= space.StoragePool.Size);
        Assert.Equal(System.Net.Dns.GetHostName(), space.StoragePool.HostName);
        Assert.Contains(client.GetMiverelNodeInterfaces(), i => i.IpAddress == "127.0.0.1" && i.SubnetMask == "255.0.0.0");
        Assert.Equal(@"C:\StoragePool", client.SetStoragePoolPath(""));
    }

    [Fact]
    public void IpAliasesLeaveOutLoopbackAndLinkLocal()
    {
        using var server = Server(Ip);
        var all = server.NetInterfaces.Select(i => i.ip).ToList();
        Assert.Contains("127.0.0.1", all);
        var aliases = client.GetStorageNodeIpAliases().Select(a => a.IpAddress).ToList();
        Assert.Equal(all.Where(ip => ip != "127.0.0.1" && !ip.StartsWith("169.254.")), aliases);
    }

    [Fact]
    public void NodeHasNoLicenceAndRefusesEveryLicenceFile()
    {
        var licence = client.GetStorageNodeLicenseInfo();
        // With no licence installed, neither HA nor VTL is allowed, and the product name starts
        // with the version and build text.
        Assert.True(licence.LicenseNotInstalled);
        Assert.False(licence.Flags.HaAllowed || licence.Flags.VtlAllowed);
        Assert.StartsWith("v1.0 (Build 1)", licence.ProductName);
        // Path.GetTempFileName creates an empty file, which SetLicense must reject with "rejected"
        // in the message.
        var file = Path.GetTempFileName();
        Assert.Contains("rejected", Assert.Throws<Exception>(() => client.SetLicense(file)).Message);
        // Removing the absent licence throws plain Exception, while reading the file's info throws
        // MiveRelClientException. Assert.Throws needs each exact type.
        Assert.Throws<Exception>(() => client.RemoveLicense());
        Assert.Throws<MiveRelClientException>(() => client.GetLicenseFileInfo(file));
    }
}
