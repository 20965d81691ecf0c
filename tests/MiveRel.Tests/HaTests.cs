/*
 * Builds high-availability disks across loopback nodes, with A and B as data nodes, C as a later
 * partner and W as a witness. The tests check how the client reports failover type, partners,
 * channels, sync control and CHAP settings. HaNode gives each node a sync and a heartbeat channel
 * on its own address toward every listed partner, and Node and Folder supply the rest. Each test
 * removes its storage with RemoveStorage. The last test builds a witness device through the server
 * API and checks the client's view of it.
 */
using MiveRel.Service.Client.Common.Exceptions;
using MiveRel.Service.Client.Common.Types;
using MiveRel.Service.Client.SYLERIX;
using sylerix;
using static MiveRel.Tests.StandInNode;

namespace MiveRel.Tests;

public class HaTests
{
    const string A = "127.0.0.21", B = "127.0.0.22", C = "127.0.0.23", W = "127.0.0.24";
    readonly MiveRelSYLERIXClient client = Client(A);

    /// <summary>A node that reaches each partner over a sync and a heartbeat channel of its own address.</summary>
    static MiverelStorageNodeParam HaNode(string ip, string folder, int priority, bool witness, params string[] partners)
    {
        var node = Node(ip, folder, priority);
        node.Witness = witness;
        // Own runs once per partner, so every ChannelsInfo gets its own list. Each list holds a
        // SYNC and a HEARTBEAT interface, both on this node's address.
        List<MiverelInterface> Own() => [new() { Ip = ip, Type = SyncInterfaceType.SYNC }, new() { Ip = ip, Type = SyncInterfaceType.HEARTBEAT }];
        // The same kind of channel list is given in both directions, to and from each partner.
        node.ConnectionsToPartners = partners.Select(p => new ChannelsInfo { Ip = p, Interfaces = Own() }).ToList();
        node.ConnectionsFromPartners = partners.Select(p => new ChannelsInfo { Ip = p, Interfaces = Own() }).ToList();
        return node;
    }

    static string Iqn(string ip, string name) => $"iqn.2008-08.com.miverelsoftware:{ip}-{name}";

    MiverelTarget Target(string alias) => client.GetTargets().Single(t => t.Alias == alias);

    [Fact]
    public void HaDiskOverTwoNodesHasItsPartnerAndChannels()
    {
        // the node with the lowest priority becomes the main node, whatever the order given
        var info = client.AddDiskDevice("ha2", Folder("ha2"), 4 * 1024 * 1024,
            [HaNode(B, "ha2", 2, false, A), HaNode(A, "ha2", 1, false, B)], CacheMode.None, 0);

        // B comes first in the list, but A has priority 1, so A's IQN leads, followed by B's.
        Assert.Equal([Iqn(A, "ha2"), Iqn(B, "ha2")], info.DevicesConnectionConfig.Select(c => c.TargetIQN));
        var target = Target("ha2");
        Assert.True(target.Device.IsHaDevice);
        // Two nodes and no witness give Heartbeat failover and a replication factor of 2. The
        // image file sits at <folder>\ha2.img.
        Assert.Equal((MiverelFailoverType.Heartbeat, 2, $@"{Folder("ha2")}\ha2.img"), (target.Device.FailoverType, target.Device.ReplicationFactor, target.Device.FilePath));
        var partner = Assert.Single(target.Partners);
        Assert.Equal((B, "ha2", Iqn(B, "ha2")), (partner.NodeIp, partner.Alias, partner.Name));
        // The partner's interfaces come back heartbeat first, although HaNode lists sync first.
        // Each one is on A's address and up.
        Assert.Equal([SyncInterfaceType.HEARTBEAT, SyncInterfaceType.SYNC], partner.Interfaces.Select(i => i.Type));
        Assert.All(partner.Interfaces, i => Assert.Equal((A, false), (i.Ip, i.IsDown)));
        // the partner's own session is not counted
        Assert.Equal(0, target.Sessions);
        // The partner's session still appears in SessionAndACLs, flagged IsPartnerSession and
        // carrying B's IQN.
        Assert.Contains(target.SessionAndACLs, s => s.IsPartnerSession && s.Initiator == Iqn(B, "ha2"));

        Assert.True(client.RemoveStorage("ha2", true));
        Assert.DoesNotContain(client.GetDevices(), d => d.Name == "ha2");
    }

    [Fact]
    public void HaDiskOverThreeNodesWithAWitnessUsesNodeMajority()
    {
        // A lists B and W as partners. With W marked as witness, the three nodes give NodeMajority
        // failover.
        client.AddDiskDevice("ha3", Folder("ha3"), 4 * 1024 * 1024,
            [HaNode(A, "ha3", 1, false, B, W), HaNode(B, "ha3", 2, false, A), HaNode(W, "ha3", 3, true, A)], CacheMode.None, 0);

        var target = Target("ha3");
        Assert.Equal(MiverelFailoverType.NodeMajority, target.Device.FailoverType);
        // GetHaPartners lists the sync partner before the witness. Partners is sorted before the
        // comparison, so its own order is free.
        Assert.Equal([MiverelHaNodeType.Sync, MiverelHaNodeType.Witness], client.GetHaPartners(target.Device.Name).Select(p => p.HaNodeType));
        Assert.Equal([B, W], target.Partners.Select(p => p.NodeIp).Order());
        client.RemoveStorage("ha3", true);
    }

    [Fact]
    public void PartnersAndTheirChannelsAreAddedAndRemoved()
    {
        // main lists B and C as partners in advance, but the device is made on main alone, so it
        // starts as an image device.
        var main = HaNode(A, "part", 1, false, B, C);
        client.AddDiskDevice("part", Folder("part"), 4 * 1024 * 1024, [main], CacheMode.None, 0);
        var image = client.GetDevices().Single(d => d.Name == "part");

        // an image device becomes an HA device under the same target
        var ha = client.AddPartner(image.DeviceId, main, [HaNode(B, "part", 2, false, A)]);
        Assert.True(ha.IsHaDevice);
        // After the conversion, the target shows the HA device under the name AddPartner returned.
        Assert.Equal(ha.Name, Target("part").Device.Name);
        Assert.Equal([Iqn(B, "part")], client.GetHaPartners(ha.Name).Select(p => p.Target));

        var withPartner = client.AddPartner(ha.DeviceId, main, [HaNode(C, "part", 3, false, A)]);
        Assert.Equal([Iqn(B, "part"), Iqn(C, "part")], client.GetHaPartners(ha.Name).Select(p => p.Target));
        // A third partner, W, is refused with "Max partners limited" once B and C are in place.
        Assert.Contains("Max partners limited", Assert.Throws<MiveRelClientException>(() =>
            client.AddPartner(ha.DeviceId, main, [HaNode(W, "part", 4, false, A)])).Message);

        // A partner is named by its IQN together with the HA device name. C sits at index 1
        // because it was added after B.
        var partnerC = new DeviceIdentity(Iqn(C, "part"), ha.Name);
        client.AddHaPartnerChannels(partnerC, [new HaCommunicationChannels("127.0.0.9", 3261, HaChannelType.Heartbeat)]);
        Assert.Contains(client.GetHaPartners(ha.Name)[1].HeartbeatInterfaces, i => i.Ip == "127.0.0.9" && i.Port == 3261);
        // Removing C's sync channel on C's own address, port 3260, empties its sync list. The same
        // removal again throws.
        client.RemoveHaPartnerChannels(partnerC, [new HaCommunicationChannels(C, 3260, HaChannelType.Sync)]);
        Assert.Empty(client.GetHaPartners(ha.Name)[1].SyncInterfaces);
        Assert.Throws<Exception>(() => client.RemoveHaPartnerChannels(partnerC, [new HaCommunicationChannels(C, 3260, HaChannelType.Sync)]));

        // Dropping B leaves only C, and dropping B a second time throws.
        client.RemoveHaPartner(ha.Name, [Iqn(B, "part")]);
        Assert.Equal([Iqn(C, "part")], client.GetHaPartners(ha.Name).Select(p => p.Target));
        Assert.Throws<Exception>(() => client.RemoveHaPartner(ha.Name, [Iqn(B, "part")]));
        client.RemoveStorage("part", true);
    }

    [Fact]
    public void WitnessNeedsNodeMajority()
    {
        var main = HaNode(A, "wit", 1, false, B, W);
        // Two nodes without a witness give Heartbeat failover. So adding W as a witness is refused
        // with "Only NodeMajority", even though main already lists W as a partner.
        client.AddDiskDevice("wit", Folder("wit"), 4 * 1024 * 1024, [main, HaNode(B, "wit", 2, false, A)], CacheMode.None, 0);
        var ha = Target("wit").Device;
        Assert.Contains("Only NodeMajority", Assert.Throws<MiveRelClientException>(() =>
            client.AddPartner(ha.DeviceId, main, [HaNode(W, "wit", 3, true, A)])).Message);
        client.RemoveStorage("wit", true);
    }

    [Fact]
    public void SyncControlIsReadBack()
    {
        client.AddDiskDevice("sync", Folder("sync"), 4 * 1024 * 1024, [HaNode(A, "sync", 1, false, B), HaNode(B, "sync", 2, false, A)], CacheMode.None, 0);
        var name = Target("sync").Device.Name;
        MiverelDevice Device() => client.GetDevices().Single(d => d.Name == name);

        // Stop is expected to read back as status 3 at 0 percent. MarkSynchronized gives status 1
        // at 100 percent, and a later fast sync keeps status 1.
        client.SyncHaDevice(name, MiverelHaSyncType.Stop, null, null);
        Assert.Equal((3, 0), (client.GetHaPartners(name)[0].SyncStatus, client.GetHaPartners(name)[0].SyncPercent));
        client.MarkSynchronized(name);
        Assert.Equal((1, 100), (client.GetHaPartners(name)[0].SyncStatus, client.GetHaPartners(name)[0].SyncPercent));
        client.SyncHaDevice(name, MiverelHaSyncType.Fast, null, null);
        Assert.Equal(1, client.GetHaPartners(name)[0].SyncStatus);

        // Priority maps by value: 80 gives FasterSynchronization, 20 FasterClientProcessing and 50
        // Balanced. 101 is refused.
        client.SetSyncPriority(name, 80);
        Assert.Equal(MiverelSyncPriority.FasterSynchronization, Device().SyncPriority);
        client.SetSyncPriority(name, 20);
        Assert.Equal(MiverelSyncPriority.FasterClientProcessing, Device().SyncPriority);
        client.SetSyncPriority(name, 50);
        Assert.Equal(MiverelSyncPriority.Balanced, Device().SyncPriority);
        Assert.Throws<Exception>(() => client.SetSyncPriority(name, 101));

        client.SwitchMaintenanceMode(name, true, false);
        Assert.True(Device().MaintenanceMode);
        client.SwitchMaintenanceMode(name, false, false);
        Assert.False(Device().MaintenanceMode);

        client.ChangeSyncStrategy(name, SyncJournalMode.DiskContinuous, [@"D:\journal"]);
        Assert.Equal((SyncJournalMode.DiskContinuous, @"D:\journal"), (Device().SyncJournalMode, Device().SyncJournalDirPath));

        // The arguments are partner IQN, CHAP type, local name and secret, then peer name and
        // secret. The server-side record is checked for the type and the two names only.
        client.SetHaAuthParams(name, Iqn(B, "sync"), MiverelAuthTypeChap.MutualChap, "local", "secret1", "peer", "secret2");
        using var server = Server(A);
        var partner = server.GetHaPartners(name).Single();
        Assert.Equal((swapi.AuthType.MutualChap, "local", "peer"), (partner.authType, partner.chapLogin, partner.mutualChapName));
        client.RemoveStorage("sync", true);
    }

    [Fact]
    public void WitnessDeviceShowsWitnessPriority()
    {
        using var server = Server(A);
        var image = server.CreateImageFileDevice(1024 * 1024, "witdev", Folder("witdev"));
        // The image device becomes a partnerless witness HA device with NodeMajority, made through
        // the server. The client must report its sync priority as Witness.
        var ha = server.CreateHaDevice(image.name, null, Iqn(A, "witdev"), swapi.HaNodeType.Witness, swapi.HaFailoverType.NodeMajority,
            [], new swapi.HaSettingsSyncJournal(), [], swapi.HaSyncType.Full);
        Assert.Equal(MiverelSyncPriority.Witness, client.GetDevices().Single(d => d.Name == ha.name).SyncPriority);
        server.RemoveDevice(ha.name, true);
    }
}
