using sylerix;
using static MiveRel.Tests.StandInNode;

namespace MiveRel.Tests;

public class ServerTests
{
    const string Ip = "127.0.0.15";

    [Fact]
    public void KeepsAclPolicyAndRecordsInBothScopes()
    {
        using var server = Server(Ip);
        // Both default policies start true and are kept apart: clearing the iSCSI one leaves the
        // management one set.
        Assert.True(server.DefaultACLPolicyMgmt && server.DefaultACLPolicyIscsi);
        server.DefaultACLPolicyIscsi = false;
        Assert.False(server.DefaultACLPolicyIscsi);
        Assert.True(server.DefaultACLPolicyMgmt);

        // a is added at position -1 and b at 0. The expected order b, a shows that 0 places a
        // record ahead of the existing ones.
        server.AddAclRecord("a", ["10.1.0.0/16"], [], swapi.AclScope.Mgmt, swapi.AclAction.Allow, -1, []);
        server.AddAclRecord("b", ["127.0.0.1"], ["127.0.0.2"], swapi.AclScope.Mgmt, swapi.AclAction.Deny, 0, []);
        server.AddAclRecord("c", ["iqn.x"], [], swapi.AclScope.Iscsi, swapi.AclAction.Deny, 5, ["iqn.t"]);
        Assert.Equal(["b", "a"], server.ACLRecordsMgmt.Select(r => r.name));
        var b = server.ACLRecordsMgmt[0];
        Assert.Equal(["127.0.0.1", "127.0.0.2"], b.sources.Concat(b.destinations));
        Assert.Equal(swapi.AclAction.Deny, b.action);

        // After OrderAclRecord on b and an update that renames it under the same id, the expected
        // order is a, then b2.
        server.OrderAclRecord(b.id, swapi.AclScope.Mgmt);
        server.UpdateAclRecord(b.id, swapi.AclScope.Mgmt, "b2", ["127.0.0.3"], [], swapi.AclAction.Allow, []);
        Assert.Equal(["a", "b2"], server.ACLRecordsMgmt.Select(r => r.name));
        var iscsi = Assert.Single(server.ACLRecordsIscsi);
        Assert.Equal(["iqn.t"], iscsi.targets);
        // The iSCSI record keeps its own target list, and after Dispose its sources are expected
        // to read as empty.
        iscsi.Dispose();
        Assert.Empty(iscsi.sources);

        server.RemoveAclRecord(b.id, swapi.AclScope.Mgmt);
        // Removing the same id twice throws. Clearing the iSCSI scope leaves the single management
        // record untouched.
        Assert.Throws<Exception>(() => server.RemoveAclRecord(b.id, swapi.AclScope.Mgmt));
        server.ClearAclRecords(swapi.AclScope.Iscsi);
        Assert.Empty(server.ACLRecordsIscsi);
        Assert.Single(server.ACLRecordsMgmt);
    }

    [Fact]
    public void WorksOnFilesAndVolumes()
    {
        using var server = Server(Ip);
        var folder = Folder("files");
        var device = server.CreateImageFileDevice(1024 * 1024, "listed", folder);
        // CreateImageFileDevice writes <name>.img in the folder, which ListDir lists by file name.
        Assert.Equal(["listed.img"], server.ListDir(folder).Select(i => i.name));
        Assert.True(server.GetDiskSize(folder).total > 0);
        Assert.Contains("No volume", Assert.Throws<Exception>(() => server.GetDiskSize("nowhere")).Message);
        Assert.Equal(folder, server.GetDiskProps(folder).path);

        // The device is removed first and its file deleted separately. A second delete fails with
        // "Cannot delete".
        server.RemoveDevice(device.name);
        server.DeleteFile($@"{folder}\listed.img");
        Assert.Empty(server.ListDir(folder));
        Assert.Contains("Cannot delete", Assert.Throws<Exception>(() => server.DeleteFile($@"{folder}\listed.img")).Message);
    }

    [Fact]
    public void ReportsNodeAndDeviceFacts()
    {
        using var server = Server(Ip);
        Assert.Equal(System.Net.Dns.GetHostName(), server.HostName);
        Assert.Equal("1.0", server.VersionInfo.version);
        Assert.Equal(Environment.ProcessorCount, server.SystemInfo.cpuCount);

        // The 2 MiB device attached to target facts gives "2097152" as its size parameter and the
        // target's name as its target parameter.
        var device = server.CreateImageFileDevice(2 * 1024 * 1024, "facts", Folder("facts"));
        var target = server.CreateTarget("facts");
        server.AttachDevice(target.alias, device.name);
        server.CreateVtlDevice("IBM_TS03584_LTO7.vtlp", "factsvtl", Folder("facts"), true);
        var targets = server.Targets;
        var devices = server.Devices;
        // Targets and Devices are read before a forced collection and finalizer pass but checked
        // only after it, so their contents must outlast finalization.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.Equal(["facts"], Assert.Single(targets, t => t.alias == "facts").devices);
        // The VTL device made from the profile file is expected to report 40 tape entries.
        Assert.Equal(40, devices.OfType<swapi.VtlDevice>().Single(d => d.name == "factsvtl").tapesinfo.Length);
        var actions = new swapi.LsfsActions();
        Assert.Empty(actions.GetArray());
        actions.Dispose();
        Assert.Equal("2097152", server.GetDeviceParam("facts", "size"));
        Assert.Equal(target.name, server.GetDeviceParam("facts", "target"));
        Assert.Empty(server.GetTargetSessions(target.name));
        // Disconnecting an initiator with no session does not throw.
        server.DisconnectInitiator(target.name, "iqn.none");

        Assert.Contains("Device 'nothing' not found", Assert.Throws<Exception>(() => server.GetDeviceParam("nothing", "size")).Message);
        Assert.Contains("already exists", Assert.Throws<Exception>(() => server.CreateTarget("facts")).Message);
        // A target with a device attached is refused without the second argument, and removed when
        // it is true.
        Assert.Contains("has devices", Assert.Throws<Exception>(() => server.RemoveTarget(target.name)).Message);
        server.RemoveTarget(target.name, true);
        server.RemoveDevice("facts", true);
        server.RemoveDevice("factsvtl", true);
    }
}
