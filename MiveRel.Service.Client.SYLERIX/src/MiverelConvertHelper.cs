/*
 * Converts native sylerix storage objects into the service's own device and target models.
 * GetMiverelDevice logs the native device and dispatches on its runtime class, or failing that on
 * its type field, to one of the builders; the image and HA builders also stamp the owning node IP.
 * GetMiverelTarget takes the converted device list and a native target, picks the target's device,
 * and builds sessions, ACL entries, interfaces and a partner graph from the server's HA partner
 * data. When no partner is reported and the backing image is inactive, partners come from the
 * parsed device header instead.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MiveRel.Service.Client.Common;
using MiveRel.Service.Client.Common.Types;
using sylerix;
using static sylerix.swapi;
using System;
using System.Collections.Generic;
using System.Linq;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace MiveRel.Service.Client.SYLERIX;

internal static class MiverelConvertHelper
{
    /// <summary>
    /// Entry point for one native device. It returns null when the object is neither a known
    /// subclass nor tagged VTL or HA, so callers must expect nulls.
    /// </summary>
    public static MiverelDevice GetMiverelDevice(Device sylerixDevice, string ip, ILogger logger)
    {
        LogDeviceInfo(sylerixDevice, logger);

        // The typed patterns are tried first. The two type-field guards only catch plain Device
        // instances whose class carries no detail, and these get skeleton models. VTL builders
        // never receive the IP.
        return sylerixDevice switch
        {
            ImgDevice d => CreateMiverelDeviceFromImg(d, ip),
            HaDevice d => CreateMiverelDeviceFromHa(d, ip),
            VtlDevice d => CreateMiverelVtlDevice(d),
            _ when sylerixDevice.type == DeviceType.VTL => CreateEmptyVtlDeviceFromType(sylerixDevice, ip),
            _ when sylerixDevice.type == DeviceType.HA => CreateEmptyHaDeviceFromType(sylerixDevice, ip),
            _ => null
        };
    }

    /// <summary>
    /// Logs the whole native object, indented, at Information level under its runtime class name,
    /// so every conversion writes a full dump.
    /// </summary>
    private static void LogDeviceInfo(Device device, ILogger logger)
    {
        logger.Log(LogLevel.Information,$"{device.GetType().Name}: {JsonConvert.SerializeObject(device, Formatting.Indented)}");
    }

    /// <summary>
    /// Plain image devices get fixed non-HA values: replication factor 1, status Synchronized,
    /// estimated time "0" and Unknown node type, priority and failover. The path comes from the
    /// file field. Casting cacheMode to the enum and calling ToString yields the member name, or
    /// the number as text when the value is undefined.
    /// </summary>
    private static MiverelDevice CreateMiverelDeviceFromImg(ImgDevice d, string ip)
    {
        return new MiverelDevice
        {
            CacheMode = ((MiverelDeviceCacheMode)d.cacheMode).ToString(),
            CacheSize = d.cacheSize,
            DeviceId = d.id,
            TargetId = d.targetId,
            DeviceType = d.type.ToString(),
            FilePath = d.file,
            ReplicationFactor = 1,
            Name = d.name,
            DeviceLUN = d.scsiLun.ToString(),
            Parent = d.parent,
            EstimatedTime = "0",
            SectorSize = (long)d.logicalSector,
            Size = ValueConvertor.ConvertFrom32BitTo64(d.sizeHigh, d.sizeLow),
            State = (int)d.state,
            SerialId = d.serialId,
            OwnerStorageIp = ip,
            WaitAutosynch = 0,
            SyncStatus = (int)HaSyncStatus.Synchronized,
            HaNodeType = MiverelHaNodeType.Unknown,
            IsHaDevice = false,
            Storage = d.storage,
            MaintenanceMode = false,
            SyncPriority = MiverelSyncPriority.Unknown,
            FailoverType = MiverelFailoverType.Unknown,
            Header = d.header
        };
    }

    /// <summary>
    /// Path is taken from the header here; GetMiverelTarget later overwrites it with the backing
    /// image's path when that image is found. Replication factor counts this node plus its
    /// partners, so 2 partners give 3.
    /// </summary>
    private static MiverelDevice CreateMiverelDeviceFromHa(HaDevice d, string ip)
    {
        var device = new MiverelDevice
        {
            DeviceLUN = d.scsiLun.ToString(),
            CacheSize = d.cacheSize,
            SectorSize = (long)d.logicalSector,
            DeviceType = d.type.ToString(),
            Parent = d.parent,
            FilePath = d.header,
            CacheMode = ((MiverelDeviceCacheMode)d.cacheMode).ToString(),
            DeviceId = d.id,
            TargetId = d.targetId,
            IsWaitingAutosync = d.waitingAutosync,
            Name = d.name,
            ReplicationFactor = (int)d.partnersCount + 1,
            OwnerStorageIp = ip,
            Size = ValueConvertor.ConvertFrom32BitTo64(d.sizeHigh, d.sizeLow),
            State = (int)d.state,
            SyncPercent = (int)d.syncPercent,
            SyncStatus = (int)d.syncStatus,
            SyncTrafficShare = (int)d.syncTrafficShare,
            WaitAutosynch = (int)d.autosyncPriority,
            EstimatedTime = d.syncTimeEstim.ToString(),
            HaNodeType = (MiverelHaNodeType)d.nodeType,
            IsHaDevice = true,
            Storage = d.storage,
            MaintenanceMode = d.maintenanceMode == HaMnModeStatus.On,
            SyncPriority = GetSyncPriority((int)d.syncTrafficShare, d.nodeType),
            FailoverType = (MiverelFailoverType)d.failoverType,
            SyncJournalMode = (SyncJournalMode)d.typeSyncStrategy,
            SyncJournalDirPath = d.pathDirSyncJournal,
            Priority = (int)d.priority,
            SerialId = d.serialId,
            Header = d.header
        };

        if (device.SyncStatus == (int)HaSyncStatus.InProgress)
            device.EstimatedTime = d.syncTimeEstim.ToString();

        return device;
    }

    /// <summary>
    /// Maps sync traffic share to a priority. A witness node is always Witness whatever the share.
    /// Otherwise 30 gives FasterClientProcessing, 70 gives FasterSynchronization, and exactly 50
    /// gives Balanced.
    /// </summary>
    private static readonly Func<int, HaNodeType, MiverelSyncPriority> GetSyncPriority = 
        (percent, haNodeType) =>
            haNodeType == HaNodeType.Witness ? MiverelSyncPriority.Witness :
            percent < 50 ? MiverelSyncPriority.FasterClientProcessing :
            percent > 50 ? MiverelSyncPriority.FasterSynchronization :
            MiverelSyncPriority.Balanced;

    /// <summary>
    /// Tapes counts online tapes plus offline shelf entries, and a null native array counts as 0
    /// and maps to an empty list. Offline entries copy no dedup or location fields; writeProtected
    /// is true when that one bit of state is set.
    /// </summary>
    private static MiverelVtlDevice CreateMiverelVtlDevice(VtlDevice d)
    {
        return new MiverelVtlDevice
        {
            Name = d.name,
            State = (int)d.state,
            DeviceId = d.id,
            TargetId = d.targetId,
            DeviceType = d.type.ToString(),
            DeviceLUN = d.scsiLun.ToString(),
            SerialId = d.serialId,
            Storage = d.storage,
            FilePath = d.tapespath,
            DriveType = d.driveType,
            Parent = d.parent,
            Header = d.header,
            Slots = new MiverelVtlDeviceSlots
            {
                StorageSlots = d.slotsstorage,
                AvailableSlots = d.slotsavailable,
                DriveSlots = d.slotsdrive,
                ImportExportSlots = d.slotsimpexp,
                TransportSlots = d.slotstrans
            },
            Tapes = (d.tapesinfo?.Length ?? 0) + (d.offlineshelf?.Length ?? 0),
            tapesInfo = d.tapesinfo?.Select(x => new MiverelVtlTapesInfo
            {
                barcode = x.barcode,
                size = x.size,
                deduplication = x.deduplication,
                dedupRatio = x.dedupRatio,
                location = x.location,
                type = x.type,
                used = x.used,
                writeProtected = x.writeProtected,
                path = x.path
            }).ToList() ?? [],
            offlineShelves = d.offlineshelf?.Select(s => new MiverelVtlTapesInfo
            {
                barcode = s.barcode,
                size = s.size,
                type = s.type,
                used = s.used,
                writeProtected = (s.state & 0x02000000L) != 0,
                path = s.path
            }).ToList() ?? []
        };
    }

    /// <summary>
    /// Skeleton VTL model with empty tape lists and default slots, so consumers can enumerate them
    /// without null checks.
    /// </summary>
    private static MiverelVtlDevice CreateEmptyVtlDeviceFromType(Device d, string ip)
    {
        return new MiverelVtlDevice
        {
            offlineShelves = [],
            tapesInfo = [],
            Slots = new MiverelVtlDeviceSlots(),
            TargetId = d.targetId,
            Parent = d.parent,
            Name = d.name,
            State = (int)d.state,
            DeviceId = d.id,
            DeviceType = d.type.ToString(),
            DeviceLUN = d.scsiLun.ToString(),
            SerialId = d.serialId,
            Storage = d.storage,
            FilePath = d.header
        };
    }

    /// <summary>
    /// Skeleton HA model with DeviceType fixed to HA and IsHaDevice set; cache, size and sync
    /// fields keep their defaults.
    /// </summary>
    private static MiverelDevice CreateEmptyHaDeviceFromType(Device d, string ip) => new()
    {
        DeviceLUN = d.scsiLun.ToString(),
        SerialId = d.serialId,
        DeviceType = DeviceType.HA.ToString(),
        Parent = d.parent,
        FilePath = d.header,
        DeviceId = d.id,
        TargetId = d.targetId,
        Name = d.name,
        OwnerStorageIp = ip,
        State = (int)d.state,
        IsHaDevice = true,
        Storage = d.storage
    };

    /// <summary>
    /// Snapshot of a target with its partner list replaced by an empty one. Nesting stops at one
    /// level, so the partner graph built below holds no cycles.
    /// </summary>
    private static MiverelTarget CloneWithEmptyPartners(MiverelTarget originalTarget)
    {
        MiverelTarget cloned = originalTarget.Clone();
        cloned.Partners = [];
        return cloned;
    }

    /// <summary>
    /// Builds a target view for one native target. The devices list must already hold the converted
    /// models from GetMiverelDevice, because the HA device and its backing image are both looked up
    /// in it.
    /// </summary>
    public static MiverelTarget GetMiverelTarget(this Server miverelServer,
        Target target,
        IEnumerable<MiverelDevice> devices,
        string ip,
        ILogger logger)
    {
        // Prefers the device whose TargetId matches. Otherwise it takes a device whose Parent is
        // listed in target.devices; a null list there matches nothing.
        var device = devices.FirstOrDefault(d => target.id == d.TargetId) ??
                     devices.FirstOrDefault(d => target.devices?.Any(td => td == d.Parent) == true);

        // False also when no device matched, which skips the image lookup.
        var isHa = device?.IsHaDevice == true;

        // Sessions starts as the count of all these, and the HA branch recounts it without partner
        // sessions.
        var connections = miverelServer.GetTargetSessions(target.name);
        MiverelDevice imgDevice = null;
        if (isHa)
        {
            // The HA device's Storage names its backing image device, whose path replaces the
            // header-derived FilePath on the HA model.
            imgDevice = devices.FirstOrDefault(d => d.Name == device.Storage);
            if (imgDevice != null)
            {
                device.FilePath = imgDevice.FilePath;
            }
        }
        // Collections start empty so the later AddRange calls always have a list to append to.
        var result = new MiverelTarget
        {
            Alias = target.alias,
            Id = target.id,
            Name = target.name,
            Device = device,
            NodeIp = ip,
            Sessions = connections.Length,
            Interfaces = [],
            SessionAndACLs = [],
            Partners = []
        };

        if (device != null)
        {
            // Partners are looked up by device name for HA and non-HA devices alike; the
            // null-tolerant pattern below covers a missing result.
            var haPartners = miverelServer.GetHaPartners(device.Name);

            // Identical session strings collapse into one entry whose ActiveSession is the
            // duplicate count, e.g. ["a","a","b"] gives a with 2 and b with 1. An entry is marked
            // as a partner session when its string equals a partner's target name.
            result.SessionAndACLs = connections.GroupBy(s => s)
                .Select(s => new SessionAndACL
                {
                    Id = s.Key,
                    DiskId = device.DeviceId,
                    ActiveSession = s?.Count() ?? 0,
                    Initiator = s.Key,
                    Protocol = SessionProtocol.ISCSI,
                    Status = SessionStatus.AllowAll,
                    Type = SessionAndACLType.Initiator,
                    IsPartnerSession = haPartners.Any(p=>p.target.Equals(s.Key))
                }).ToList();

            // ACL records are kept only when they name this target and none of their sources is an
            // HA partner's target. Sources, targets and destinations are copied with ToArray; an
            // absent native list reads as an empty array, never null.
            result.SessionAndACLs.AddRange(miverelServer.ACLRecordsIscsi
                .Where(r => r.targets?.Contains(target.name) == true && IsPartners(haPartners?.Select(p => p.target), r?.sources) == false)
                .Select(r => new SessionAndACL
                {
                    Id = r?.id,
                    DiskId = device.DeviceId,
                    ActiveSession = 0,
                    Initiator = r?.sources?.ElementAtOrDefault(0),
                    Protocol = SessionProtocol.ISCSI,
                    Status = r?.action == AclAction.Allow
                        ? SessionStatus.AllowAll
                        : SessionStatus.Deny,
                    Type = SessionAndACLType.ACL,
                    Targets = r.targets.ToArray(),
                    Sources = r.sources.ToArray(),
                    Destinations = r.destinations.ToArray()
                }).ToList());

            // A partner list with at least one entry takes the live path. An empty or null list
            // falls through to the header path below.
            if (haPartners is { Length: > 0 })
            {
                result.Partners = [];
                foreach (var haPartner in haPartners)
                {
                    // Both channel queries are lazy and are enumerated twice below, so the partner
                    // and the local target each get their own interface instances.
                    var interfaces = haPartner.hbChannels.Select(x => new MiverelInterface
                    {
                        Ip = $"{x.ip.b1}.{x.ip.b2}.{x.ip.b3}.{x.ip.b4}",
                        Port = x.port,
                        Type = SyncInterfaceType.HEARTBEAT,
                        IsDown = !x.valid,
                        Target = haPartner.target
                    });
                    var syncInterfaces = haPartner.syncChannels.Select(x => new MiverelInterface
                    {
                        Ip = $"{x.ip.b1}.{x.ip.b2}.{x.ip.b3}.{x.ip.b4}",
                        Port = x.port,
                        Type = SyncInterfaceType.SYNC,
                        IsDown = !x.valid,
                        Target = haPartner.target
                    });
                    // The partner target name is split after its first colon, then on hyphens. For
                    // "prefix:node1-disk1" the host is "node1", used as node IP and owner, and the
                    // alias is "disk1".
                    var hostNames = haPartner.target.Split(':')[1].Split('-');
                    var hostName = hostNames[0];

                    var alias = hostNames[1];

                    // The partner's device copies serial, failover, priority, maintenance and
                    // replication from the local device; only the sync state and node type come
                    // from the partner record.
                    var partner = new MiverelTarget
                    {
                        Alias = alias,
                        Name = haPartner.target,
                        NodeIp = hostName,
                        Interfaces = interfaces.Union(syncInterfaces).ToList(),
                        SessionAndACLs = [],
                        Device = new MiverelDevice
                        {
                            OwnerStorageIp = hostName,
                            SerialId = device.SerialId,
                            SyncPercent = (int)haPartner.syncPercent,
                            SyncStatus = (int)haPartner.syncStatus,
                            Name = alias,
                            FailoverType = device.FailoverType,
                            SyncPriority = device.SyncPriority,
                            HaNodeType = (MiverelHaNodeType)haPartner.type,
                            EstimatedTime = haPartner.syncTimeEstim.ToString(),
                            DeviceLUN = haPartner.target,
                            DeviceType = haPartner.storageType,
                            MaintenanceMode = device.MaintenanceMode,
                            IsHaDevice = true,
                            ReplicationFactor = device.ReplicationFactor
                        },
                        Partners = [CloneWithEmptyPartners(result)]
                    };
                    // The local target collects every partner's interfaces as well as its own
                    // list.
                    result.Partners.Add(partner);
                    result.Interfaces.AddRange(interfaces.Union(syncInterfaces));
                }

                // Each partner's list, already holding the local snapshot, gains flat clones of
                // the other partners, matched by Name. With P1 and P2, P1 gets [local, P2] and P2
                // gets [local, P1].
                foreach (var partner in result.Partners)
                {
                    partner.Partners.AddRange(result.Partners.Where(x => x.Name != partner.Name).Select(x => CloneWithEmptyPartners(x)));
                }

                //Exclude sessions opened by HA partners
                result.Sessions = connections
                    .Where(session =>
                        !haPartners.Any(p => p.target.Equals(session))).Count();


            }
            else if (imgDevice != null && imgDevice.State == (int)DeviceState.NonActive)
            {
                // Reached only for HA devices whose backing image was found and is non-active, so
                // the header stands in for live partner data.
                var header = HeaderParser.Parse(device.Header,imgDevice.Name,logger);

                if (header?.Partners?.Count > 0)
                {
                    // The header replaces the empty partner list only when it names at least one
                    // partner.
                    result.Partners = header.Partners;
                }
                // When parsing fails, Parse returns a header with an empty SerialId and no
                // partners, never null.
                if (string.IsNullOrEmpty(result.Device.SerialId)) {
                    // A serial already on the device is kept; the header serial only fills a
                    // missing one.
                    result.Device.SerialId = header.SerialId;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// True when any partner target string equals any ACL source, e.g. ["t1"] against ["x","t1"]. A
    /// null side returns false, so the ACL record is kept.
    /// </summary>
    private static bool IsPartners(IEnumerable<string> targets, IEnumerable<string> sources)
    {
        if (targets == null || sources == null) return false;

        foreach (var t in targets)
            foreach (var s in sources)
                if (t == s) return true;
        return false;
    }
}
