/*
 * Tests drive the VTL calls of a client built by the Client helper: creating libraries, adding,
 * write-protecting, shelving, reinserting and deleting tapes, and rejecting bad input. Each check
 * re-reads the device through Vtl, so it sees state after the last call rather than the object
 * returned at creation. Tests that create a library delete it with RemoveFiles at the end.
 */
using MiveRel.Service.Client.Common.Types;
using MiveRel.Service.Client.Common.Types.VTL.Device;
using MiveRel.Service.Client.Common.Types.VTL.Tape;
using MiveRel.Service.Client.SYLERIX;
using static MiveRel.Tests.StandInNode;

namespace MiveRel.Tests;

public class VtlTests
{
    readonly MiveRelSYLERIXClient client = Client("127.0.0.31");

    /// <summary>
    /// Single throws unless exactly one device has the name, so library names must stay unique
    /// across tests; the cast throws if that device is not a VTL.
    /// </summary>
    MiverelVtlDevice Vtl(string name) => (MiverelVtlDevice)client.GetDevices().Single(d => d.Name == name);

    /// <summary>
    /// Without arguments this builds an HP_MSL8096_LTO8 library with empty slots, which the first
    /// test expects to have 96 storage slots and 4 drives.
    /// </summary>
    MiverelVtlDevice Create(string name, VTLLibraryType type = VTLLibraryType.HP_MSL8096_LTO8, bool fill = false) =>
        client.CreateVTL(new CreateVTLParams { DeviceName = name, VolumeLocation = Folder("vtl"), LibraryType = type, FillStorageSlotsWithEmptyTapes = fill });

    [Fact]
    public void TapesAreAddedProtectedMovedAndDeleted()
    {
        var vtl = Create("library");
        Assert.Equal((96, 96, 4, 0), (vtl.Slots.StorageSlots, vtl.Slots.AvailableSlots, vtl.Slots.DriveSlots, vtl.Tapes));
        Assert.Equal($@"{Folder("vtl")}\library", vtl.FilePath);

        client.AddTapes("library", new CreateVTLTapeParams { NumberOfTapes = 2, LTOGeneration = VTLTapeType.LTO8, BarcodePrefix = "AB", TapeSizeBytes = 2048UL * 1024 * 1024 });
        Assert.Equal(["AB0001", "AB0002"], Vtl("library").tapesInfo.Select(t => t.barcode));
        // Two added tapes use two slots, so 96 - 2 = 94 stay available; 2048 * 1024 * 1024 bytes
        // is reported as "2048 MB".
        Assert.Equal(("LTO8", "2048 MB", 94), (Vtl("library").tapesInfo[0].type, Vtl("library").tapesInfo[0].size, Vtl("library").Slots.AvailableSlots));

        client.WriteProtectOfTape(new VTLTapeChangeProtectParams { VtlId = vtl.DeviceId, BarcodeOfTape = "AB0001", Protect = true });
        Assert.True(Vtl("library").tapesInfo[0].writeProtected);

        client.RemoveVtlTape("library", "AB0001");
        // Removing a tape puts it on an offline shelf with its write protection kept, and Tapes
        // still counts it as 2.
        var shelved = Assert.Single(Vtl("library").offlineShelves);
        Assert.Equal(("AB0001", true), (shelved.barcode, shelved.writeProtected));
        Assert.Equal(2, Vtl("library").Tapes);
        client.InsertVtlTape(vtl.DeviceId, "AB0001");
        Assert.Empty(Vtl("library").offlineShelves);

        client.DeleteTape(new VTLTapeDeleteParams { VtlId = vtl.DeviceId, BarcodeOfTape = "AB0002" });
        Assert.Equal(["AB0001"], Vtl("library").tapesInfo.Select(t => t.barcode));
        // Once AB0002 is deleted it cannot be removed again, so the call throws.
        Assert.Throws<Exception>(() => client.RemoveVtlTape("library", "AB0002"));

        Assert.True(client.DeleteVTL(new RemoveVTLParams { VTLId = vtl.DeviceId, RemoveFiles = true }));
        Assert.DoesNotContain(client.GetDevices(), d => d.Name == "library");
    }

    [Fact]
    public void EachPatternMakesAFilledLibraryKeptApartFromPlainTargets()
    {
        var vtl = Create("filled", VTLLibraryType.IBM_TS03584_LTO7, fill: true);
        // Filling every storage slot leaves none available, which is why adding a tape below
        // throws.
        Assert.Equal((40, 0, 7), (vtl.Tapes, vtl.Slots.AvailableSlots, vtl.DriveType));
        var info = client.GetStorageInfo();
        Assert.Contains(info.VtlTargets, t => t.Alias == "filled" && t.Device.Name == "filled");
        Assert.DoesNotContain(info.Targets, t => t.Alias == "filled");
        Assert.Throws<Exception>(() => client.AddTapes("filled", new CreateVTLTapeParams { NumberOfTapes = 1 }));
        client.DeleteVTL(new RemoveVTLParams { VTLId = vtl.DeviceId, RemoveFiles = true });
    }

    [Fact]
    public void EmptyNamesAndUnknownLibrariesAreRefused()
    {
        Assert.Equal("DeviceName must be filled", Assert.Throws<Exception>(() => client.CreateVTL(new CreateVTLParams { VolumeLocation = Folder("vtl") })).Message);
        Assert.Equal("VolumeLocation must be filled", Assert.Throws<Exception>(() => client.CreateVTL(new CreateVTLParams { DeviceName = "x" })).Message);
        // Library type 0 is refused with a message containing "not available".
        Assert.Contains("not available", Assert.Throws<Exception>(() => Create("nolib", (VTLLibraryType)0)).Message);
        // A delete that lacks either the barcode or the VTL id throws.
        Assert.Throws<Exception>(() => client.DeleteTape(new VTLTapeDeleteParams { VtlId = "0x1" }));
        Assert.Throws<Exception>(() => client.DeleteTape(new VTLTapeDeleteParams { BarcodeOfTape = "AB0001" }));
    }
}
