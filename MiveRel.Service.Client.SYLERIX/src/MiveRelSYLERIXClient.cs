/*
 * Implements the storage-node client interface on top of the sylerix swapi Server type. Most
 * public operations open a short-lived Server connection through GetServer, make their calls,
 * dispose the connection, and log and rethrow any failure. GetServer validates the credentials and
 * picks the receive timeout by whether the call is long-running. Server objects are mapped to the
 * Miverel model types through MiverelConvertHelper and the private converters at the end. HA disk
 * creation and partner addition run on a chosen node through ExecuteMiverelCommand, build channel
 * strings and partner parameters, then poll the server in background tasks until channels or
 * synchronization reach the wanted state. The _syncObj lock serializes only RemoveStorage and
 * RemoveDevice within one instance.
 */
using Microsoft.Extensions.Logging;
using MiveRel.Service.Client.Common;
using MiveRel.Service.Client.Common.Exceptions;
using MiveRel.Service.Client.Common.Serialization;
using MiveRel.Service.Client.Common.Types;
using MiveRel.Service.Client.Common.Types.VTL.Device;
using MiveRel.Service.Client.Common.Types.VTL.Tape;
using sylerix;
using static sylerix.swapi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CacheMode = MiveRel.Service.Client.Common.Types.CacheMode;
using HaChannelType = MiveRel.Service.Client.Common.Types.HaChannelType;
using LicenseFileInfo = MiveRel.Service.Client.Common.Types.LicenseFileInfo;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace MiveRel.Service.Client.SYLERIX;

/// <summary>
/// Holds the address and credentials of one storage node. No connection is kept between calls: each
/// operation connects again with these settings, except the HA helpers, which use the credentials
/// carried by each MiverelStorageNodeParam.
/// </summary>
public class MiveRelSYLERIXClient : IMiveRelServiceClient
{
	#region Consts

	/// <summary>
	/// Matched with string.Contains in GetStorageNodeIpAliases, so any interface address containing
	/// this text is dropped from the alias list.
	/// </summary>
	private const string IP_ZERO_CONFIG = "169.254.";
	/// <summary>
	/// Also matched with Contains, so only interface addresses that literally contain this loopback
	/// text are filtered out.
	/// </summary>
	private const string IP_LOCALHOST = "127.0.0.1";

	#region Virtual tape library
	/// <summary>
	/// Swapi Plugin name for Virtual Tape
	/// </summary>
	private const string VtlPluginName = "virtualtape";
	#endregion Virtual tape library

	/// <summary>
	/// Used to multiply megabytes into bytes (license capacity, cache size) and to divide bytes
	/// into megabytes (tape sizes). For example, 2 MB gives 2,097,152 bytes.
	/// </summary>
	private const long BytesInMb = 1024 * 1024;
	#endregion Consts

	#region Fields

	/// <summary>
	/// Passed unchanged to every GetServer call for this node; ValidateCredentials rejects it there
	/// if it is null or empty.
	/// </summary>
	private string _password;
	/// <summary>
	/// Stored in seconds and multiplied by 1000 in GetServer. The long-running value replaces the
	/// receive timeout only when a caller passes longOperation: true. The send timeout is never
	/// swapped.
	/// </summary>
	private uint _sendTimeoutInSec, _receiveTimeoutInSec, _longRunningOperationTimeoutInSec;

	#endregion Fields

	#region Properties

	public string Ip { get; }

	/// <summary>
	/// A value of 0 makes GetServer connect with the bare Ip and no ":port" suffix.
	/// </summary>
	public int Port { get; }

	public string Login { get; }
  #endregion Properties

  #region Members
  /// <summary>
  /// Taken from the settings and dereferenced without a null check by nearly every method, so the
  /// settings must supply a logger.
  /// </summary>
  private ILogger _logger = null;
  #endregion Members

  /// <summary>
  /// Locked by RemoveStorage and RemoveDevice. DeleteVTL reaches the lock through RemoveStorage.
  /// Monitor locks are re-entrant, so nested calls on one thread do not deadlock.
  /// </summary>
  private readonly object _syncObj = new();

  /// <summary>
  /// A partner passes only when the server reports both its sync flag and its heartbeat flag as
  /// true.
  /// </summary>
  private readonly Func<HaPartner, bool> validateHbChannel = static (HaPartner partner) => partner.syncChannel && partner.hbChannel;

  /// <summary>
  /// Used with WaitChannels before partners or a witness are added, so that every non-witness
  /// partner already has a working sync channel.
  /// </summary>
  private readonly Func<HaPartner, bool> validateSyncChannel = static (HaPartner partner) => partner.syncChannel;

  /// <summary>
  /// Only copies the settings; nothing is contacted until the first operation runs.
  /// </summary>
  public MiveRelSYLERIXClient(IMiveRelClientSettings settings)
  {
    Ip = settings.Ip;
    Port = settings.Port;
    Login = settings.Login;
    _password = settings.Password;
    _logger = settings.Logger;

    _sendTimeoutInSec = settings.SendTimeoutInSec;
    _receiveTimeoutInSec = settings.ReceiveTimeoutInSec;
    _longRunningOperationTimeoutInSec = settings.LongRunningOperationTimeoutInSec;
  }

  /// <summary>
  /// Each read of this property opens a connection through GetChaps.
  /// </summary>
  public IEnumerable<MiverelChap> Chaps => GetChaps();

  /// <summary>
  /// Empty peer name and secret are the defaults and are forwarded unchanged for one-way CHAP.
  /// </summary>
  public void AddChap(string target, string nameLocal, string secretLocal, string namePeer = "", string secretPeer = "")
  {
    using (var miverelServer = GetServer(Ip, Port, Login, _password))
      miverelServer.AddChap(target, nameLocal, secretLocal, namePeer, secretPeer);
  }

  public void RemoveChap(string id)
  {
    using (var miverelServer = GetServer(Ip, Port, Login, _password))
      miverelServer.RemoveChap(id);
  }

  /// <summary>
  /// The auth type goes through GetSylerixChapAuthType, so any value other than Chap or MutualChap
  /// is sent as AuthType.None.
  /// </summary>
  public void SetHaAuthParams(string device, string partner, MiverelAuthTypeChap chapAuthType, string nameLocal = "", string secretLocal = "",
    string namePeer = "", string secretPeer = "")
  {
    using (var miverelServer = GetServer(Ip, Port, Login, _password))
      miverelServer.SetHaAuthParams(device, partner, GetSylerixChapAuthType(chapAuthType), nameLocal, secretLocal, namePeer, secretPeer);
  }

  public IEnumerable<MiverelTarget> GetTargets()
  {
    try
    {
      _logger.LogDebug("Get targets...");
      // Environment.TickCount is in milliseconds; LogResults subtracts this start value to log how
      // long the call took.
      var startTime = Environment.TickCount;
      var miverelTargets = GetMiverelTargets();
      LogResults(miverelTargets, startTime, nameof(GetTargets));
      return miverelTargets;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetTargets));
      throw;
    }
  }

  public IEnumerable<MiverelDevice> GetDevices()
  {
    try
    {
      _logger.LogDebug("Get devices...");
      var startTime = Environment.TickCount;
      var miverelDevices = GetSwDevices();
      LogResults(miverelDevices, startTime, nameof(GetDevices));
      return miverelDevices;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetDevices));
      throw;
    }
  }

  /// <summary>
  /// Reads all targets once and splits them into VTL targets and plain targets for one storage-info
  /// result.
  /// </summary>
  public MiverelStorageInfo GetStorageInfo()
  {
    try
    {
      _logger.LogDebug("Get storage info ...");
      _logger.LogDebug("Environment.TickCount ...");
      var startTime = Environment.TickCount;
      _logger.LogDebug($"Environment.TickCount {startTime}" );

      _logger.LogDebug("GetMiverelTargets running");
      var targets = GetMiverelTargets();
      _logger.LogDebug("GetMiverelTargets finished");
      // VTL targets list
      var vtlTargets = targets.Where(t => t.Device is MiverelVtlDevice)
        .ToList();
      // Plain targets list without VTL
      var plainTargets = targets.Where(t => t.Device is not MiverelVtlDevice && (t.Device != null || !vtlTargets.Any(v => v.Alias == t.Alias)))
        .ToList();

      // A target goes into Targets when its device is not a VTL device and it either has a device
      // or shares its alias with no VTL target. For example, a device-less target with the same
      // alias as a VTL target appears in neither list.
      var storageInfo = new MiverelStorageInfo()
      {
        VtlTargets = vtlTargets,
        Targets = plainTargets
      };

      LogResults(storageInfo, startTime, nameof(GetStorageInfo));
      _logger.LogDebug("Get storage info finished");
      return storageInfo;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetStorageInfo));
      throw;
    }
  }

  /// <summary>
  /// Every license field falls back to false, 0 or null when the server reports no license, and
  /// LicenseNotInstalled is then true. ProductName is built from VersionInfo whether or not a
  /// license exists.
  /// </summary>
  public MiverelStorageNodeLicense GetStorageNodeLicenseInfo()
  {
    try
    {
      _logger.LogDebug("Get storage node license info...");
      var start = Environment.TickCount;
      MiverelStorageNodeLicense licenseInfo = null;
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        // MaxStorageCapacityBytes casts to long before multiplying by BytesInMb, so 3,000,000 MB
        // gives 3,145,728,000,000 bytes in 64-bit arithmetic. Organization and UserName both come
        // from the license's org field.
        licenseInfo = new MiverelStorageNodeLicense
        {
          LicenseNotInstalled = miverelServer.License is null,
          LicenseFree = miverelServer.License?.free ?? false,
          LicenseTrial = miverelServer.License?.trial ?? false,
          ActiveLicenseCount = miverelServer.License?.activeCount ?? 0,
          LicenseID = (int)(miverelServer.License?.id ?? 0),
		  LicenseType = (LicenseTypeEnum)( miverelServer.License?.type ?? 0),
		  LicenseTypeNumber = ((int) (miverelServer.License?.type ?? 0)),
          LicensedPlugins = CollectionHelper.IEnumerableToString(miverelServer.License?.plugins, " "),
          MachineID = miverelServer.License?.machineId,
          MaxStorageCapacityBytes = (long)(miverelServer.License?.maxStorageMB ?? 0) * BytesInMb,
          ProductName = $"v{miverelServer.VersionInfo.version} (Build {miverelServer.VersionInfo.build})",
          Organization = miverelServer.License?.org,
          ServersPerLicense = miverelServer.License?.servers ?? 0,
          UnlimitedPlugins = CollectionHelper.IEnumerableToString(miverelServer.License?.pluginsUnlim, " "),
          UserName = miverelServer.License?.org,
          ExpirationDate = ConvertExpirationDate(miverelServer.License?.expDate),
          SpdkNvmfAllowed = miverelServer.License?.webSpdkNvmf ?? false,
          Flags = new LicenseFlags
          {
            BackupRepoAllowed = miverelServer.License?.webBackuprepoAllowed ?? false,
            FileServicesAllowed = miverelServer.License?.webFilesharesAllowed ?? false,
            SpdkNvmfAllowed = miverelServer.License?.webSpdkNvmf ?? false,
            SwVsanfAllowed = miverelServer.License?.webSwVsan ?? false,
            VcenterPluginAllowed = miverelServer.License?.webVcenterpluginAllowed ?? false,
            VtlAllowed = miverelServer.License?.webVtlAllowed ?? false,
            HaAllowed = miverelServer.License?.webHaAllowed ?? false,
          },
        };
      }
      LogResults(licenseInfo, start, nameof(GetStorageNodeLicenseInfo));
      return licenseInfo;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetStorageNodeLicenseInfo));
      throw;
    }
}

  /// <summary>
  /// Maps by name one-to-one. Any MiverelHaSyncType value not listed becomes HaSyncType.Unknown and
  /// is still sent to the server.
  /// </summary>
  private static HaSyncType ConvertSyncType(MiverelHaSyncType syncType) =>
    syncType switch
    {
      MiverelHaSyncType.Full => HaSyncType.Full,
      MiverelHaSyncType.Fast => HaSyncType.Fast,
      MiverelHaSyncType.Clear => HaSyncType.Clear,
      MiverelHaSyncType.Stop => HaSyncType.Stop,
      MiverelHaSyncType.Snapshot => HaSyncType.Snapshot,
      MiverelHaSyncType.FullSnapshot => HaSyncType.FullSnapshot,
      MiverelHaSyncType.FullHash => HaSyncType.FullHash,
      _ => HaSyncType.Unknown
    };

  /// <summary>
  /// Converts the sync type and starts the sync on this node. The call returns once the server call
  /// returns and does not poll for completion.
  /// </summary>
  public void SyncHaDevice(string device, MiverelHaSyncType syncType, string source, IMiveRelServiceClient.Progress progress)
  {
    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        miverelServer.SyncHaDevice(device, ConvertSyncType(syncType),  source);
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(SyncHaDevice));
      throw;
    }
  }

  /// <summary>
  /// The percentage is forwarded to the server as an unsigned integer.
  /// </summary>
  public void SetSyncPriority(string device, int syncShareInPercentage)
  {
    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
        miverelServer.SetSyncPriority(device, (uint)syncShareInPercentage);
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(SetSyncPriority));
      throw;
    }
  }

  /// <summary>
  /// Resizes with the long-running timeout, then looks up the device by exact name on the same
  /// connection and blocks until every non-witness HA partner reports Synchronized or ten minutes
  /// pass. It returns true whenever no exception escapes.
  /// </summary>
  public bool ExtendSizeDisk(long newDiskSize, MiverelDeviceIdentity deviceIdentity)
  {
    try
    {
      _logger.LogDebug($"Extend size ({newDiskSize}) of the device (serial id: {deviceIdentity.DeviceSerial})...");
      var start = Environment.TickCount;
      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        miverelServer.ResizeDevice(deviceIdentity.DeviceName, (ulong)newDiskSize);
        // The device is read back after the resize so that the wait polls the partners of the
        // device as the server now reports it.
        var device = miverelServer.Devices.FirstOrDefault(p => p.name.Equals(deviceIdentity.DeviceName));
        _logger.LogInformation($"Start waiting for partner node synchronization for device '{device.name}'.");
        // Wait() blocks the calling thread for the whole polling loop, which can run up to ten
        // minutes.
        var syncWaitTask = WaitSynchronizedPartners(miverelServer, device, waitUntilSynchronized: true);
        syncWaitTask.Wait();
        _logger.LogInformation($"Waiting for partner node synchronization for device '{device.name}' was completed. [Successfully: {!syncWaitTask.IsCanceled}]");

        LogResults(true, start, nameof(ExtendSizeDisk));
        return true;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(ExtendSizeDisk));
      throw;
    }
  }

  /// <summary>
  /// Same path as ExtendSizeDisk. Both call ResizeDevice, and only the requested size decides
  /// whether the disk grows or shrinks.
  /// </summary>
  public bool ShrinkSizeDisk(long newDiskSize, MiverelDeviceIdentity deviceIdentity)
  {
    try
    {
      _logger.LogDebug($"Shrink size ({newDiskSize}) of the device (serial id: {deviceIdentity.DeviceSerial})...");
      var start = Environment.TickCount;
      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        miverelServer.ResizeDevice(deviceIdentity.DeviceName, (ulong)newDiskSize);
        var device = miverelServer.Devices.FirstOrDefault(p => p.name.Equals(deviceIdentity.DeviceName));
        _logger.LogInformation($"Start waiting for partner node synchronization for device '{device.name}'.");
        var syncWaitTask = WaitSynchronizedPartners(miverelServer, device, waitUntilSynchronized: true);
        syncWaitTask.Wait();
        _logger.LogInformation($"Waiting for partner node synchronization for device '{device.name}' was completed. [Successfully: {!syncWaitTask.IsCanceled}]");

        LogResults(true, start, nameof(ShrinkSizeDisk));
        return true;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(ShrinkSizeDisk));
      throw;
    }
  }

  /// <summary>
  /// Under the lock, reads all targets and returns false if no alias matches. For each matching
  /// target it opens a long-running connection, removes the target, then removes the target's
  /// device. A failed target removal is only logged, so the device removal is still attempted.
  /// </summary>
  public bool RemoveStorage(string targetAlias, bool removeDataFromDisk)
  {
    var start = Environment.TickCount;
    try
    {
      lock (_syncObj)
      {
        _logger.LogDebug($"Remove target {targetAlias} (remove data from disk: {removeDataFromDisk})...");
        var targets = GetMiverelTargets();
        // The existence check and the loop below both match the alias case-sensitively, so a
        // target whose alias differs only in case is left alone.
        if (!targets.Any(s => s.Alias.Equals(targetAlias)))
        {
          _logger.LogInformation($"{nameof(MiveRelSYLERIXClient)}::{nameof(RemoveStorage)} method failed. Target with name '{targetAlias}' not found");
          return false;
        }

        // Every target with the alias is handled, so duplicate aliases each have their target and
        // device removed in list order.
        foreach (var item in targets)
        {
          if (item.Alias.Equals(targetAlias))
          {
			 var device = item.Device; 
			 
            using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
            {

              try
              {
                _logger.LogInformation($"{nameof(MiveRelSYLERIXClient)}::{nameof(RemoveStorage)}: Target with name '{item.Name}' removing ...");
                // This failure is logged and swallowed, so a target that cannot be removed does
                // not stop its device from being removed next.
                miverelServer.RemoveTarget(item.Name, true);
              }
              catch (Exception e)
              {
                LogErrorMessage(e, $"{nameof(RemoveStorage)}.{nameof(miverelServer.RemoveTarget)}");
              }
			  
			  // The null check runs after the target removal attempt. A target without a device is
			  // therefore removed first, then the thrown exception reaches the outer catch, where
			  // it is logged again and rethrown.
			  if(device is null)
			  {
				_logger.LogError("The target '" + item?.Name + "' does not have a device"); 
				throw new Exception("The target '" + item?.Name + "' does not have a device");
			  }	
				
              _logger.LogInformation($"{nameof(MiveRelSYLERIXClient)}::{nameof(RemoveStorage)}: Device with name '{device.Name}' removing ...");
              // removeDataFromDisk decides whether the device's data is deleted along with the
              // device.
              miverelServer.RemoveDevice(device.Name, removeDataFromDisk, true);
            }
          }
        }

        // Passing a string makes LogResults write it verbatim at Trace instead of serializing it
        // to JSON.
        LogResults("success", start, nameof(RemoveStorage));
        return true;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(RemoveStorage));
      throw;
    }
  }

  /// <summary>
  /// Errors during removal are logged and raised; it returns false only when the device is
  /// missing.
  /// </summary>
  public bool RemoveDevice(string deviceName, bool completely = true)
  {
    // The timer starts before the lock is taken, so the logged duration includes any time spent
    // waiting for a concurrent removal.
    var start = Environment.TickCount;

    lock (_syncObj)
    {
      _logger.LogDebug($"Remove device {deviceName}");
      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        try
        {
          // string.Equals compares ordinally and case-sensitively, so a name that differs only in
          // case is reported as not found and false is returned.
          var device = miverelServer.Devices.FirstOrDefault(p => p.name.Equals(deviceName));

          if (device is null)
          {
            _logger.LogInformation($"{nameof(MiveRelSYLERIXClient)}::{nameof(RemoveDevice)} method failed. Device '{deviceName}' not found");
            return false;
          }

          _logger.LogInformation($"MiveRelSYLERIXClient::RemoveDevice: Removing ...");
          miverelServer.RemoveDevice(deviceName, completely, true);
        }
        catch (Exception ex)
        {
          LogErrorMessage(ex, nameof(RemoveDevice));
          throw;
        }
      }
      // Reached only when the device existed and its removal did not throw.
      LogResults("success", start, nameof(RemoveDevice));
      return true;
    }
  }

  /// <summary>
  /// Opens a connection and maps each server partner to a MiverelHaPartner, copying priority, node
  /// type, sync percent and status as integers, plus its heartbeat and sync interfaces.
  /// </summary>
  public MiverelHaPartner[] GetHaPartners(string deviceName)
  {
    using var miverelServer = GetServer(Ip, Port, Login, _password);
    var partners = miverelServer.GetHaPartners(deviceName);
    // An empty partner array short-circuits to an empty result without building the list.
    if (partners.Length == 0)
    {
      return [];
    }

    List<MiverelHaPartner> result = [];
    foreach (var partner in partners)
    {
      var item = new MiverelHaPartner()
      {
        Target = partner.target,
        Priority = (int)partner.priority,
        SyncInterfaces = [],
        HeartbeatInterfaces = [],
        HaNodeType = (MiverelHaNodeType)partner.type,
        SyncPercent = (int)partner.syncPercent,
        SyncStatus = (int)partner.syncStatus,
      };

      item.HeartbeatInterfaces.AddRange(partner.hbChannels?.Select(x => new MiverelInterface
      {
        Ip = $"{x.ip.b1}.{x.ip.b2}.{x.ip.b3}.{x.ip.b4}",
        Port = x.port,
        Type = SyncInterfaceType.HEARTBEAT,
        IsDown = !x.valid,
        Target = partner.target
      }) ?? []);

      item.SyncInterfaces.AddRange(partner.syncChannels?.Select(x => new MiverelInterface
      {
        Ip = $"{x.ip.b1}.{x.ip.b2}.{x.ip.b3}.{x.ip.b4}",
        Port = x.port,
        Type = SyncInterfaceType.SYNC,
        IsDown = !x.valid,
        Target = partner.target,
      }) ?? []);

      result.Add(item);
    }

    return result.ToArray();
  }

  /// <summary>
  /// The argument check throws inside the try, so it is logged like any other failure. A cmdId of 0
  /// returns at once. Any other id blocks while WaitMaintenanceState polls for completion for up to
  /// twenty minutes.
  /// </summary>
  public void SwitchMaintenanceMode(string device, bool state, bool force)
  {
    try
    {
      if (string.IsNullOrWhiteSpace(device))
      {
        throw new ArgumentException($"'{nameof(device)}' cannot be null or whitespace.", nameof(device));
      }

      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        miverelServer.SwitchMaintenanceMode(device, state, force, out var cmdId);
        if (cmdId != 0)
        {
          WaitMaintenanceState(miverelServer, device, cmdId).Wait();
        }
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(SwitchMaintenanceMode));
      throw;
    }
  }

  /// <summary>
  /// Only the device name is validated here; paths goes straight to the server together with its
  /// length as the count.
  /// </summary>
  public void ChangeSyncStrategy(string device, SyncJournalMode mode, string[] paths)
  {
    try
    {
      if (string.IsNullOrWhiteSpace(device))
      {
        throw new ArgumentException($"'{nameof(device)}' cannot be null or whitespace.", nameof(device));
      }

      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        // RAM keeps the journal in memory; other modes are cast straight to the server strategy enum, so
        // their numeric values must match; paths must not be null.
        miverelServer.ModifySettingsSyncJournal(device, mode == SyncJournalMode.RAM ? TypeSyncJournal.Ram : TypeSyncJournal.File, (TypeSyncStrategy)mode, paths, (uint)paths.Length);
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(ChangeSyncStrategy));
      throw;
    }
  }

  /// <summary>
  /// Both null checks throw inside the try, so an ArgumentNullException is also logged before it
  /// reaches the caller.
  /// </summary>
  public void RemoveHaPartner(string deviceName, string[] targetNames, bool removeData = false)
  {
    try
    {
      if (deviceName is null)
      {
        throw new ArgumentNullException(nameof(deviceName));
      }

      if (targetNames is null)
      {
        throw new ArgumentNullException(nameof(targetNames));
      }

      // Uses the long-running receive timeout because removing partners can also remove their data
      // when removeData is true.
      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        miverelServer.RemoveHaPartners(deviceName, targetNames, removeData);
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(RemoveHaPartner));
      throw;
    }
  }

  /// <summary>
  /// Projects every network interface of the node into ActiveSyncInterface, copying IP, port, MAC
  /// and mask. Unlike GetStorageNodeIpAliases, nothing is filtered out.
  /// </summary>
  public IEnumerable<ActiveSyncInterface> GetMiverelNodeInterfaces()
  {
    var start = Environment.TickCount;
    _logger.LogDebug($"Get active interfaces of the storage node... [{nameof(Ip)} = '{Ip}', {nameof(Port)} = '{Port}'']");
    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        var interfaces = miverelServer.NetInterfaces;
        var activeSyncInterfaces = interfaces.Select(p => new ActiveSyncInterface
        {
          IpAddress = p.ip,
          Port = p.port,
          MacAddress = p.mac,
          SubnetMask = p.mask
        });

        LogResults(activeSyncInterfaces, start, nameof(GetMiverelNodeInterfaces));
        return activeSyncInterfaces;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetMiverelNodeInterfaces));
      throw;
    }
  }

  /// <summary>
  /// The node count picks the path. One node creates a plain image-file device with a target on
  /// that node. Two or three nodes create an HA device on the highest-priority node with the rest
  /// as partners. Any other count, including zero, throws NotSupportedException.
  /// </summary>
  public MiverelDeviceInfo AddDiskDevice(
    string diskName,
    string path,
    decimal diskSizeBytes,
    IEnumerable<MiverelStorageNodeParam> targetStorageNodes,
    CacheMode cacheMode,
    decimal cacheSizeMb,
    BlockSize blockSize = BlockSize.Size512,
    SyncJournalMode syncJournalMode = SyncJournalMode.RAM,
    bool majorityFailoverStrategy = false)
  {
    // Computed in decimal, so 128 MB gives 134,217,728 bytes before CreateSimpleDisk or
    // CreateHaDisk casts it to ulong.
    var cacheSizeBytes = cacheSizeMb * BytesInMb;
    _logger.LogDebug($"Create disk '{diskName}', path: '{path}', Size: {diskSizeBytes}, blockSize: '{blockSize}', " +
            $"cacheMode: '{cacheMode}', cacheSizeMb: {cacheSizeMb}, partnersCount: {targetStorageNodes.Count()}");

    int nodeCount = targetStorageNodes.Count();
    if (nodeCount == 1)  // Create device on single node
    {
      var storageNode = targetStorageNodes.First();
      return this.ExecuteMiverelCommand(storageNode, server =>
      {
        return CreateSimpleDisk(
          server,
          diskName,
          path,
          diskSizeBytes,
          storageNode,
          cacheMode,
          cacheSizeBytes,
          blockSize
          );
      });
    }
    else if (nodeCount == 2 || nodeCount == 3)  // Create HA device on 2 or 3 nodes
    {
      // Sorted ascending by Priority, so the lowest value becomes the main node. OrderBy is
      // stable, so ties keep their input order. Priorities 2, 1, 3 make the node with 1 the main
      // node, followed by partners 2 and 3.
      var nodes = OrderNodesByPriority(targetStorageNodes);
      var mainNode = nodes.First();
      var partnersNodes = nodes.Skip(1).ToArray();

      return this.ExecuteMiverelCommand(mainNode, server =>
      {
        return CreateHaDisk(
          server,
          diskName,
          diskSizeBytes,
          mainNode,
          partnersNodes,
          cacheMode,
          cacheSizeBytes,
          blockSize,
          syncJournalMode,
          majorityFailoverStrategy
          );
      });
    }

    // Reached for one-node counts outside 1 to 3.
    throw new NotSupportedException();
  }

  /// <summary>
  /// Reports the storage pool's size and free space plus the node's available RAM. A failure to
  /// read the host name is only logged. Sizes of other disks that hold device files are then added
  /// by GetOtherDisksInfo, which opens its own connection through GetTargets.
  /// </summary>
  public NodeSpaceInfo GetMiverelNodeFreeSpace()
  {
    _logger.LogDebug($"Get node free space...");

    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        if (miverelServer is not null)
        {
          try
          {
            // Total and free are read for the disk holding the configured storage pool path; the
            // same numbers seed both the ulong and long size fields.
            var freeSpace = miverelServer.GetDiskSize(miverelServer.StoragePool);
            var availableCacheMemory = miverelServer.SystemInfo.ramAvailMB;

            var miverelStoragePool = new MiverelStoragePool
            {
              Size = freeSpace.total,
              SizeRemaining = freeSpace.free,
              StoragePoolPath = miverelServer.StoragePool,
              DefaultDiskSize = (long)freeSpace.total,
              DefaultDiskSizeRemaining = (long)freeSpace.free
            };

            try
            {
              miverelStoragePool.HostName = miverelServer.HostName;
            }
            catch (Exception ex)
            {
              _logger.LogError($"Get HostName error: '{ex.Message}'");
            }

            // Adds the totals of every other disk found under the targets' device files to Size
            // and SizeRemaining; DefaultDiskSize keeps only the pool's own numbers.
            miverelStoragePool = GetOtherDisksInfo(miverelServer, miverelStoragePool);

            return new NodeSpaceInfo
            {
              AvailableCacheSizeMb0 = availableCacheMemory,
              StoragePool = miverelStoragePool
            };
          }
          catch (Exception ex)
          {
            _logger.LogWarning("Devices not found");
            LogErrorMessage(ex, nameof(GetMiverelNodeFreeSpace));
            throw;
          }
        }
        else
        {
          throw new Exception("Connection to MiveRel server unknown error.");
        }
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{nameof(GetMiverelNodeFreeSpace)}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetMiverelNodeFreeSpace));
      throw;
    }
  }

  public IEnumerable<IpAliaseInfo> GetStorageNodeIpAliases()
  {
    var start = Environment.TickCount;
    _logger.LogDebug($"Get storage node Ip aliases... [{nameof(Ip)} = '{Ip}', {nameof(Port)} = '{Port}']");

    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        var interfaces = miverelServer.NetInterfaces;

        var activeSyncInterfaces = interfaces
          .Where(x => !x.ip.Contains(IP_LOCALHOST) &&
          !x.ip.Contains(IP_ZERO_CONFIG))
          .Select(x => new IpAliaseInfo { IpAddress = x.ip });

        LogResults(activeSyncInterfaces, start, nameof(GetStorageNodeIpAliases));
        return activeSyncInterfaces;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetStorageNodeIpAliases));
      throw;
    }
  }

  /// <summary>
  /// The file path is handed to the server as is; the method returns true whenever the server call
  /// does not throw.
  /// </summary>
  public bool SetLicense(string filePath)
  {
    var start = Environment.TickCount;
    _logger.LogDebug($"Set license for storage node [{nameof(Ip)} = '{Ip}', {nameof(Port)} = '{Port}'] from file '{filePath}'");

    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        miverelServer.SetLicense(filePath);
        LogResults("success", start, nameof(SetLicense));
        return true;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(SetLicense));
      throw;
    }
  }

  public bool RemoveLicense()
  {
    var start = Environment.TickCount;
    _logger.LogDebug($"Remove license from storage node [{nameof(Ip)} = '{Ip}', {nameof(Port)} = '{Port}']");

    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        miverelServer.RemoveLicense();
        LogResults("success", start, nameof(RemoveLicense));
        return true;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(RemoveLicense));
      throw;
    }
  }

  /// <summary>
  /// Reads the license file through the static swapi ReadLicenseFile without connecting to a node,
  /// so neither this node's address nor its credentials are involved. A non-zero result code makes
  /// CheckError throw. A file without a LicenseType flag is logged and yields null. "success" is
  /// logged before the flag check.
  /// </summary>
  public LicenseFileInfo GetLicenseFileInfo(string filePath)
  {
    var start = Environment.TickCount;
    _logger.LogDebug($"Verify license file '{filePath}'");

    try
    {
      var result = ReadLicenseFile(filePath, true, out var licenseFile);
      CheckError(result);

      LogResults("success", start, nameof(GetLicenseFileInfo));
      if (licenseFile.flags.ContainsKey("LicenseType"))
      {
        return new LicenseFileInfo { LicenseType = licenseFile.flags["LicenseType"], ExpirationDate = licenseFile.expirationDate };
      }
      else
      {
        _logger.LogError($"{nameof(GetLicenseFileInfo)}: License file '{filePath}' dosn't contain flag 'LicenseType'");
        return null;
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetLicenseFileInfo));
      throw;
    }
  }

  /// <summary>
  /// This client never removes device folders; every call throws.
  /// </summary>
  public bool RemoveDeviceFolders(Dictionary<MiverelStorageNode, string> storageNodes, string targetAlias)
  {
    throw new NotSupportedException();
  }

  /// <summary>
  /// Sets the pool path on the server and returns the value read back from the server rather than
  /// the argument.
  /// </summary>
  public string SetStoragePoolPath(string storagePoolPath)
  {
    _logger.LogDebug($"Set storage pool path for '{Ip}' to '{storagePoolPath}' ...");

    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        if (miverelServer is not null)
        {
          try
          {
            miverelServer.StoragePool = storagePoolPath;
            return miverelServer.StoragePool;
          }
          catch (Exception ex)
          {
            _logger.LogDebug(ex.Message ?? "");
            _logger.LogError($"Storage pool path not set");
            throw;
          }
        }
        else
        {
          throw new Exception("Connection to MiveRel server unknown error.");
        }
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{nameof(SetStoragePoolPath)}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(SetStoragePoolPath));
      throw;
    }
  }

  /// <summary>
  /// Adds a deny rule for one source initiator on one target, with no destinations, in the iSCSI
  /// ACL scope. The current number of iSCSI records is passed as the count argument. The initiator
  /// is then disconnected from that target.
  /// </summary>
  public void AddDenyACL(string target, string source)
  {
    try
    {
      _logger.LogDebug($"{nameof(AddDenyACL)}: [target: {target}, source: {source}]");

      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        var count = miverelServer.ACLRecordsIscsi.Length;

        string[] sources = { source };
        string[] destinations = [];
        string[] targets = { target };
        miverelServer.AddAclRecord("Ban initiator", sources, destinations, AclScope.Iscsi, AclAction.Deny, count, targets);
        miverelServer.DisconnectInitiator(target, source);
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(AddDenyACL));
      throw;
    }
  }


  /// <summary>
  /// Removes the record with this id from the iSCSI ACL scope only.
  /// </summary>
  public void RemoveACL(string id)
  {
    try
    {
      _logger.LogDebug($"{nameof(RemoveACL)}: [{nameof(id)}: {id}]");
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        miverelServer.RemoveAclRecord(id, AclScope.Iscsi);
      }

    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(RemoveACL));
      throw;
    }
  }

  /// <summary>
  /// Looks up the existing record by id so that its name, sources, destinations and targets are
  /// sent back unchanged and only the allow or deny action changes.
  /// </summary>
  public void UpdateACL(string id, bool allow)
  {
    try
    {
      _logger.LogDebug($"{nameof(UpdateACL)}: [{nameof(id)}: {id}, {nameof(allow)}: {allow}]");
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        var record = miverelServer.ACLRecordsIscsi.Where(r => r.id == id).FirstOrDefault();
        miverelServer.UpdateAclRecord(id, AclScope.Iscsi, record.name, record.sources, record.destinations, allow ? AclAction.Allow : AclAction.Deny, record.targets);
      }

    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(UpdateACL));
      throw;
    }
  }

  /// <summary>
  /// Passes the device name to the server on a fresh connection; nothing is checked locally.
  /// </summary>
  public void MarkSynchronized(string device)
  {
    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        miverelServer.MarkSynchronized(device);
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(MarkSynchronized));
      throw;
    }
  }

  /// <summary>
  /// Issues one server call per channel in input order. An unsupported channel type makes
  /// MapChannelType throw after earlier channels have already been added.
  /// </summary>
  public void AddHaPartnerChannels(DeviceIdentity partnerDeviceIdentity, IEnumerable<HaCommunicationChannels> partnerChannels)
  {
    try
    {
      _logger.LogDebug($"Add HA partner channels. [IQN: {partnerDeviceIdentity.TargetIqn}, DeviceName: {partnerDeviceIdentity.DeviceName}]");
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        foreach (var channel in partnerChannels)
        {
          var channelType = MapChannelType(channel.ChannelType);
          miverelServer.AddHaPartnerChannel(partnerDeviceIdentity.DeviceName, partnerDeviceIdentity.TargetIqn, channel.Ip, channel.Port, channelType);
        }
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(AddHaPartnerChannels));
      throw;
    }
  }

  /// <summary>
  /// Mirrors AddHaPartnerChannels, and an unsupported type likewise stops the loop after earlier
  /// channels have already been removed.
  /// </summary>
  public void RemoveHaPartnerChannels(DeviceIdentity partnerDeviceIdentity, IEnumerable<HaCommunicationChannels> partnerChannels)
  {
    try
    {
      _logger.LogDebug($"Remove HA partner channels. [IQN: {partnerDeviceIdentity.TargetIqn}, DeviceName: {partnerDeviceIdentity.DeviceName}]");
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        foreach (var channel in partnerChannels)
        {
          var channelType = MapChannelType(channel.ChannelType);
          miverelServer.RemoveHaPartnerChannel(partnerDeviceIdentity.DeviceName, partnerDeviceIdentity.TargetIqn, channel.Ip, channel.Port, channelType);
        }
      }
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(RemoveHaPartnerChannels));
      throw;
    }
  }

  #region private methods
  /// <summary>
  /// Maps each server CHAP record to its id, target, local name and peer name; the secrets are not
  /// copied.
  /// </summary>
  private IEnumerable<MiverelChap> GetChaps()
  {
    using (var miverelServer = GetServer(Ip, Port, Login, _password))
    {
      return miverelServer.Chaps.Select(x => new MiverelChap(x.id, x.target, x.nameLocal, x.namePeer));
    }
  }

  /// <summary>
  /// Converts the server's devices first and then its targets. A failure while reading or
  /// converting devices is logged and leaves an empty device list, so targets are still returned.
  /// Converter results that are null are dropped. Connection failures from GetServer and any other
  /// exception are logged and rethrown.
  /// </summary>
  private List<MiverelTarget> GetMiverelTargets()
  {
    List<MiverelDevice> miverelDevices = [];
    List<MiverelTarget> result = [];
    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        if (miverelServer is not null)
        {
          try
          {
            var devices = miverelServer.Devices;
            LogResult(devices, nameof(GetMiverelTargets), LogLevel.Trace);

            // A null device array falls back to an empty one, so AddRange never receives null.
            miverelDevices.AddRange(devices?.Select(device => MiverelConvertHelper.GetMiverelDevice(device, Ip, _logger))
              .Where(device => device != null) ?? Array.Empty<MiverelDevice>());
          }
          catch (Exception ex)
          {
            _logger.LogDebug(ex.Message ?? "");
            _logger.LogInformation($"Devices not found");
          }

          if (miverelServer.Targets != null)
          {
            LogResult(miverelServer.Targets, nameof(GetMiverelTargets), LogLevel.Trace);

            foreach (var target in miverelServer.Targets)
            {
              // The converted device list is passed in so that the converter can attach the
              // matching device to each target.
              var miverelTarget = MiverelConvertHelper.GetMiverelTarget(miverelServer, target, miverelDevices, Ip, _logger);
              if (miverelTarget is not null)
              {
                result.Add(miverelTarget);
              }
            }
          }
        }
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{nameof(GetMiverelTargets)}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetMiverelTargets));
      throw;
    }

    _logger.LogDebug("return target");
    return result;
  }

  /// <summary>
  /// Validate to create VTL
  /// </summary>
  /// <param name="createVTLParams"></param>
  /// <exception cref="Exception"></exception>
  private void ValidateCreatingVtlParams(CreateVTLParams createVTLParams)
  {

    // The checks run in this order and reject null as well as empty strings, each with a plain
    // Exception.
    if (string.IsNullOrEmpty(createVTLParams.DeviceName))
    {
      throw new Exception("DeviceName must be filled");
    }

    if (string.IsNullOrEmpty(createVTLParams.VolumeLocation))
    {
      throw new Exception("VolumeLocation must be filled");
    }
  }

  /// <summary>
  /// Validates the parameters, creates a target, picks the library pattern, creates the VTL device,
  /// attaches it to the target by alias and converts it. Any exception reaches the caller
  /// unchanged; the finally block only logs completion.
  /// </summary>
  public MiverelVtlDevice CreateVTL(CreateVTLParams createVTLParams)
  {
    _logger.LogInformation($"CreateVTL started");
    try
    {
      ValidateCreatingVtlParams(createVTLParams);

      // Filling the storage slots with empty tapes is the only case that uses the long-running
      // receive timeout.
      var longOperation = createVTLParams.FillStorageSlotsWithEmptyTapes;
      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: longOperation))
      {
        var target = miverelServer.CreateTarget(createVTLParams.DeviceName, createVTLParams.IQN);
        if (target == null)
        {
          throw new Exception("[VTL]: Target for vtl: '" + createVTLParams.DeviceName + "'");
        }

        // Pattern names are listed by the server; a null container or an empty array is refused
        // below.
        var patterns = miverelServer.ListVtlPatterns();
        // A null or empty pattern list is refused here.
        if ((patterns?.patterns?.Length ?? 0) == 0)
        {
          throw new Exception("[VTL]: patterns list is empty");
        }

        // A pattern matches when its name with ".vtlp" removed equals the enum name of
        // LibraryType; for example, a pattern "Lib1.vtlp" matches the library type Lib1.
        var vtlPattern = patterns.patterns.FirstOrDefault(pattern => pattern.Replace(".vtlp", string.Empty) == createVTLParams.LibraryType.ToString());
        if (vtlPattern == null)
        {
          throw new Exception("[VTL]: pattern '" + createVTLParams.LibraryType.ToString() + "' not available");
        }

        var vtlDevice = miverelServer.CreateVtlDevice(vtlPattern, createVTLParams.DeviceName, createVTLParams.VolumeLocation, createVTLParams.FillStorageSlotsWithEmptyTapes);
        if (vtlDevice == null)
        {
          throw new Exception("[VTL]: device '" + createVTLParams.DeviceName + "' not created");
        }

        // The device is attached through the new target's alias, not its IQN.
        miverelServer.AttachDevice(target.alias, vtlDevice.name);

        // The cast throws InvalidCastException if the converter does not return a MiverelVtlDevice
        // for this device.
        return (MiverelVtlDevice)MiverelConvertHelper.GetMiverelDevice(vtlDevice, Ip, _logger);
      }
    }
    finally
    {
      _logger.LogInformation($"CreateVTL finished");
    }
  }

  /// <summary>
  /// Finds the target whose device is a VTL device with the requested id, then removes it by alias
  /// through RemoveStorage, which removes every target sharing that alias together with its device.
  /// It returns RemoveStorage's result.
  /// </summary>
  public bool DeleteVTL(RemoveVTLParams removeVTLParams)
  {
    _logger.LogInformation($"DeleteVTL started");
    try
    {

      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        // GetMiverelTargets opens its own connection; an empty list is treated as an error rather
        // than as not found.
        var targets = GetMiverelTargets();
        if (targets.Count == 0)
        {
          throw new Exception("[VTL]: Targets is empty");
        }

        var vtl = targets.FirstOrDefault(device => device.Device != null && device.Device is MiverelVtlDevice && device.Device.DeviceId == removeVTLParams.VTLId);
        if (vtl == null)
        {
          throw new Exception("[VTL]: Target for device '" + removeVTLParams.VTLId + "' not found");
        }

        var removeResult = RemoveStorage(vtl.Alias, removeVTLParams.RemoveFiles);
        _logger.LogInformation($"[VTL]: Device '{vtl.Device.Name}', Id '{vtl.Device.DeviceId}' remove storage result: {removeResult}");

        return removeResult;
      }
    }
    finally
    {
      _logger.LogInformation($"DeleteVTL finised");
    }
  }

  /// <summary>
  /// Maps the LTO generation to the server tape type, with any unlisted value sent as Undefined.
  /// Sizes are converted to megabytes, and NumberOfTapes tapes are created with the barcode prefix
  /// at the given location. unlimited is always false.
  /// </summary>
  public void AddTapes(string vtlDeviceName, CreateVTLTapeParams tape)
  {
    _logger.LogInformation($"AddTapes started");
    try
    {

      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        TapeType tapeType = TapeType.Undefined;
        switch (tape.LTOGeneration)
        {
          case VTLTapeType.LTO1:
            tapeType = TapeType.LTO1;
            break;
          case VTLTapeType.LTO2:
            tapeType = TapeType.LTO2;
            break;
          case VTLTapeType.LTO3:
            tapeType = TapeType.LTO3;
            break;
          case VTLTapeType.LTO4:
            tapeType = TapeType.LTO4;
            break;
          case VTLTapeType.LTO5:
            tapeType = TapeType.LTO5;
            break;
          case VTLTapeType.LTO6:
            tapeType = TapeType.LTO6;
            break;
          case VTLTapeType.LTO7:
            tapeType = TapeType.LTO7;
            break;
          case VTLTapeType.LTO8:
            tapeType = TapeType.LTO8;
            break;
          default:
            tapeType = TapeType.Undefined;
            break;
        }

        // Both sizes are divided by BytesInMb; for example, 2,147,483,648 bytes gives 2048 MB.
        var MaxTapeSizeMbytes = tape.TapeSizeBytes / BytesInMb;
        var PartSizeMbytes = tape.PartSizeBytes / BytesInMb;

        var barcode = tape.BarcodePrefix;

        miverelServer.CreateVtlTape(vtlDeviceName, tapeType, barcode, tape.Location, tape.NumberOfTapes, MaxTapeSizeMbytes, PartSizeMbytes, unlimited: false);
        // The log shows "custom barcode" when no prefix was given.
        _logger.LogInformation($"[VTL]: Tape '{(!string.IsNullOrEmpty(barcode) ? barcode : "custom barcode")}' for device '{vtlDeviceName}' successfully added");
      }
    }
    finally
    {
      _logger.LogInformation($"AddTapes finished");
    }
  }

  /// <summary>
  /// Both checks run before the try, so a missing barcode or id throws without the "finished" log.
  /// The device is then found through GetDevices, which opens a separate connection, and the tape
  /// is deleted on this method's own connection.
  /// </summary>
  public void DeleteTape(VTLTapeDeleteParams deleteTapeParams)
  {
    _logger.LogInformation($"DeleteTape started");

    if (string.IsNullOrEmpty(deleteTapeParams.BarcodeOfTape))
    {
      throw new Exception("[VTL]: Bardcode must be filled");
    }

    if (string.IsNullOrEmpty(deleteTapeParams.VtlId))
    {
      throw new Exception("[VTL]: Id must be filled");
    }

    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        var devices = GetDevices();
        if (devices.Count() == 0)
        {
          throw new Exception("[VTL]: Devices is empty");
        }

        // Matches only VTL devices whose DeviceId equals the requested id; the first match is
        // used.
        var device = devices.FirstOrDefault(device => device != null && device is MiverelVtlDevice && device.DeviceId == deleteTapeParams.VtlId);
        if (device == null)
        {
          throw new Exception("[VTL]: Device '" + deleteTapeParams.VtlId + "' not found");
        }

        miverelServer.DeleteVtlTape(device.Name, deleteTapeParams.BarcodeOfTape, deleteTapeParams.DeleteFiles, deleteTapeParams.Forget, deleteTapeParams.DeleteFromCloud);
        _logger.LogInformation($"[VTL]: Tape '{deleteTapeParams.BarcodeOfTape}' removed from device '{device.Name}' successfully");
      }
    }
    finally
    {
      _logger.LogInformation($"DeleteTape finished");
    }
  }

  /// <summary>
  /// barcode and slot default to null and -1 and are forwarded unchanged, so the server decides how
  /// an unset value is treated.
  /// </summary>
  public void RemoveVtlTape(string vtlDeviceName, string barcode = null, int slot = -1)
  {
    try
    {
      _logger.LogInformation($"RemoveVtlTape started");

      if (string.IsNullOrEmpty(vtlDeviceName))
      {
        throw new Exception("Vtl device name must be filled");
      }

      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        miverelServer.RemoveVtlTape(vtlDeviceName, barcode, slot);
      }
    }
    finally
    {
      _logger.LogInformation($"RemoveVtlTape finished");
    }
  }

  /// <summary>
  /// Same contract as RemoveVtlTape, with an optional tapes directory also forwarded unchanged.
  /// </summary>
  public void InsertVtlTape(string vtlDeviceName, string barcode = null, int slot = -1, string pathDirTapesLocation = null)
  {
    try
    {
      _logger.LogInformation($"InsertVtlTape started");

      if (string.IsNullOrEmpty(vtlDeviceName))
      {
        throw new Exception("Vtl device name must be filled");
      }

      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        miverelServer.InsertVtlTape(vtlDeviceName, barcode, slot, pathDirTapesLocation);
      }
    }
    finally
    {
      _logger.LogInformation($"InsertVtlTape finished");
    }
  }

  /// <summary>
  /// Finds the VTL device by id through GetDevices, lists its tapes, and refuses to change
  /// protection for a barcode listed among the tapes in use. Otherwise it sets the write-protect
  /// flag on the server.
  /// </summary>
  public void WriteProtectOfTape(VTLTapeChangeProtectParams changeTapeProtectionParams)
  {
    _logger.LogInformation($"WriteProtectOfTape started");
    try
    {

      using (var miverelServer = GetServer(Ip, Port, Login, _password, longOperation: true))
      {
        var devices = GetDevices();
        if (devices.Count() == 0)
        {
          throw new Exception("[VTL]: Devices is empty");
        }

        var device = devices.FirstOrDefault(device => device != null && device is MiverelVtlDevice && device.DeviceId == changeTapeProtectionParams.VtlId);
        if (device == null)
        {
          throw new Exception($"[VTL]: Device '{changeTapeProtectionParams.VtlId}' not found");
        }

        var tapes = miverelServer.ListVtlTapes(device.Name, null, null, false); // GET TAPES.
        // The == true comparison treats a null tape list or a null in-use list as not in use, so
        // the change goes ahead.
        if ((tapes?.tapesinuse)?.Any(tape => tape == changeTapeProtectionParams.BarcodeOfTape) == true)
        {
          throw new Exception($"Tape '{changeTapeProtectionParams.BarcodeOfTape}' be moved to offline shelf");
        }

        miverelServer.WriteProtectVtlTape(device.Name, changeTapeProtectionParams.BarcodeOfTape, changeTapeProtectionParams.Protect);
        _logger.LogInformation($"[VTL]: Write protect for tape '{changeTapeProtectionParams.BarcodeOfTape}' of device '{device.Name}' successfully changed to {changeTapeProtectionParams.Protect}");
      }
    }
    finally
    {
      _logger.LogInformation($"WriteProtectOfTape finished");
    }
  }

  /// <summary>
  /// Converts the node's devices and drops null conversions. Any failure while reading or
  /// converting, including a null device array that makes AddRange throw, is logged and yields an
  /// empty list. Only connection failures from GetServer are rethrown.
  /// </summary>
  private List<MiverelDevice> GetSwDevices()
  {
    List<MiverelDevice> result = [];
    try
    {
      using (var miverelServer = GetServer(Ip, Port, Login, _password))
      {
        try
        {
          var swDevices = miverelServer.Devices;
          LogResult(swDevices, nameof(GetSwDevices), LogLevel.Trace);
          result.AddRange(swDevices?.Select(device => MiverelConvertHelper.GetMiverelDevice(device, Ip, _logger))
            .Where(device => device != null));
        }
        catch (Exception ex)
        {
          _logger.LogInformation($"Unable to get devices info");
          LogErrorMessage(ex, nameof(GetSwDevices));
        }
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{nameof(GetSwDevices)}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetSwDevices));
      throw;
    }

    _logger.LogDebug("Device received");
    return result;
  }

  /// <summary>
  /// Same conversion as the parameterless overload but on a connection supplied by the caller,
  /// which keeps ownership and disposal of it.
  /// </summary>
  private List<MiverelDevice> GetSwDevices(Server miverelServer)
  {
    List<MiverelDevice> result = [];
    try
    {
      try
      {
        var swDevices = miverelServer.Devices;
        LogResult(swDevices, nameof(GetSwDevices), LogLevel.Trace);
        result.AddRange(swDevices?.Select(device => MiverelConvertHelper.GetMiverelDevice(device, Ip, _logger))
          .Where(device => device != null));
      }
      catch (Exception ex)
      {
        _logger.LogInformation($"Unable to get devices info");
        LogErrorMessage(ex, nameof(GetSwDevices));
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{nameof(GetSwDevices)}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      LogErrorMessage(ex, nameof(GetSwDevices));
      throw;
    }

    _logger.LogDebug("Device received");
    return result;
  }

  /// <summary>
  /// Appends the inner exception's full text when there is one; the stack trace goes to Trace only.
  /// </summary>
  private void LogErrorMessage(Exception e, string commandName)
  {
    _logger.LogError(e.InnerException != null
      ? $"{nameof(MiveRelSYLERIXClient)}::{commandName} method failed. [Node: '{Ip}'. Error:'{e.Message}'. Inner exception: '{e.InnerException}'"
      : $"{nameof(MiveRelSYLERIXClient)}::{commandName} method failed. [Node: '{Ip}'. Error:'{e.Message}'");
    _logger.LogTrace(commandName + ", StackTrace: " + e.StackTrace);
  }

  /// <summary>
  /// Always logs the elapsed milliseconds. Non-string results are serialized to JSON and strings
  /// are logged as is, both at Trace. A serialization error is logged and never thrown. Unlike
  /// LogResult, it serializes even when Trace is disabled.
  /// </summary>
  private void LogResults(object result, int startTime, string commandName)
  {
    _logger.LogDebug("LogResult : " + commandName);
    _logger.LogDebug($"{nameof(MiveRelSYLERIXClient)}::{commandName}: {Environment.TickCount - startTime} ms");
    if (result != null)
    {
      try
      {
        if (result.GetType() != typeof(string))
        {
          var json = JsonSerializationHelper.ToJsonNew(result);
          _logger.LogTrace($"{nameof(MiveRelSYLERIXClient)}::{commandName}:Response value:{Environment.NewLine}{json}");
        }
        else
        {
          _logger.LogTrace($"{nameof(MiveRelSYLERIXClient)}::{commandName}:Response value:{Environment.NewLine}{result}");
        }
      }
      catch (Exception e)
      {
        _logger.LogError($"{nameof(MiveRelSYLERIXClient)}::{commandName}:{nameof(LogResults)} error. Message: {e.Message}");
      }
    }
  }

  /// <summary>
  /// Checks IsEnabled first, so nothing is serialized when the chosen level is off. Serialization
  /// errors are logged under the LogResults name.
  /// </summary>
  private void LogResult(object result, string commandName, LogLevel logLevel = LogLevel.Information)
  {
    if (_logger.IsEnabled(logLevel))
    {
      _logger.Log(logLevel, "LogResult : " + commandName);
      if (result != null)
      {
        try
        {
          if (result.GetType() != typeof(string))
          {
            var json = JsonSerializationHelper.ToJsonNew(result);
            _logger.Log(logLevel, $"{nameof(MiveRelSYLERIXClient)}::{commandName}:Response value:{Environment.NewLine}{json}");
          }
          else
          {
            _logger.Log(logLevel, $"{nameof(MiveRelSYLERIXClient)}::{commandName}:Response value:{Environment.NewLine}{result}");
          }
        }
        catch (Exception e)
        {
          _logger.LogError($"{nameof(MiveRelSYLERIXClient)}::{commandName}:{nameof(LogResults)} error. Message: {e.Message}");
        }
      }
    }
  }

  private Server GetServer(string ip, int port, string login, string password, bool longOperation = false)
  {
    ValidateCredentials(login, password);
    try
    {
      string address = port == 0 ? ip : $"{ip}:{port}";
      return new Server(address, login, password, _sendTimeoutInSec * 1000, (longOperation ? _longRunningOperationTimeoutInSec : _receiveTimeoutInSec) * 1000);
    }
    catch (Exception ex)
    {
      if (ex.Message.Contains("Command rejected by the server"))
      {
        throw new System.Security.Authentication.InvalidCredentialException(ex.Message, ex);
      }

      throw new TimeoutException(ex.Message, ex);
    }
  }

  /// <summary>
  /// Timeouts are rethrown unchanged; every other failure is logged and rethrown as
  /// MiveRelClientException carrying only the message, so the original exception type and stack
  /// are lost.
  /// </summary>
  private Result ExecuteMiverelCommand<Result>(MiverelStorageNode storageNode, Func<Server, Result> command)
  {
    try
    {
      // Connects with the node's own address and credentials and always uses the long-running
      // receive timeout, whatever the command is.
      using (var miverelServer = GetServer(
        storageNode.Ip,
        storageNode.Port,
        storageNode.Login,
        storageNode.Password,
        longOperation: true
        ))
      {
        if (miverelServer is not null)
        {
          return command.Invoke(miverelServer);
        }
        else
        {
          throw new MiveRelClientException("Connection to MiveRel server unknown error.");
        }
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{command.Method.Name}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogDebug(ex.Message);
      LogErrorMessage(ex, command.Method.Name);
      throw new MiveRelClientException(ex.Message);
    }
  }

  /// <summary>
  /// Same connection and error rules as the generic overload, for commands that return nothing.
  /// </summary>
  private void ExecuteMiverelCommand(MiverelStorageNode storageNode, Action<Server> command)
  {
    try
    {
      using (var miverelServer = GetServer(
        storageNode.Ip,
        storageNode.Port,
        storageNode.Login,
        storageNode.Password,
        longOperation: true
        ))
      {
        if (miverelServer is not null)
        {
          command.Invoke(miverelServer);
        }
        else
        {
          throw new MiveRelClientException("Connection to MiveRel server unknown error.");
        }
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{command.Method.Name}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogDebug(ex.Message);
      LogErrorMessage(ex, command.Method.Name);
      throw new MiveRelClientException(ex.Message);
    }
  }

  /// <summary>
  /// Same behaviour as the generic ExecuteMiverelCommand: timeouts pass through, and other errors
  /// become MiveRelClientException carrying only the message.
  /// </summary>
  private T ExecuteMiverelCommandWithResult<T>(MiverelStorageNode storageNode, Func<Server, T> command)
  {
    try
    {
      using (var miverelServer = GetServer(
         storageNode.Ip,
         storageNode.Port,
        storageNode.Login,
         storageNode.Password,
        longOperation: true))
      {
        if (miverelServer is not null)
        {
          return command.Invoke(miverelServer);
        }
        else
        {
          throw new MiveRelClientException("Connection to MiveRel server unknown error.");
        }
      }
    }
    catch (TimeoutException exception)
    {
      LogErrorMessage(exception, $"{command.Method.Name}, {nameof(TimeoutException)}.");
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogDebug(ex.Message);
      LogErrorMessage(ex, command.Method.Name);
      throw new MiveRelClientException(ex.Message);
    }
  }

  /// <summary>
  /// Creates an image-file device at the given path, creates a target named after the disk,
  /// attaches the device to it, and describes the result. The decimal sizes are cast to ulong, so
  /// fractions are truncated (1024.9 becomes 1024), and a negative or oversized value throws
  /// OverflowException before anything is created.
  /// </summary>
  private MiverelDeviceInfo CreateSimpleDisk(
    Server miverelServer,
    string diskName,
    string path,
    decimal diskSizeBytes,
    MiverelStorageNodeParam storageNode,
    CacheMode cacheMode,
    decimal cacheSizeBytes,
    BlockSize blockSize)
  {
    var cm = ConvertCacheMode(cacheMode);
    var sectorSize = ConvertBlockSize(blockSize);

    var device = miverelServer.CreateImageFileDevice(
      (ulong)diskSizeBytes,
      diskName,
      path,
      sectorSize,
      cm,
      (ulong)cacheSizeBytes,
      null);

    var target = miverelServer.CreateTarget(diskName, null);

    miverelServer.AttachDevice(target.alias, device.name);

    // Only the first heartbeat interface of the node is used; with none, the config gets an empty
    // heartbeat list.
    var heartbeatIP = storageNode.SyncInterfaces.FirstOrDefault(p => p.Type == SyncInterfaceType.HEARTBEAT)?.Ip;
    var deviceConnectionConfig = new List<MiverelDeviceConnectionConfig>()
    {
      new()
      {
        TargetIQN = target.name,
        HeartbeatInterface = string.IsNullOrEmpty(heartbeatIP) ? [] : [ heartbeatIP ]
      }
    };

    return new MiverelDeviceInfo
    {
      DeviceName = device.name,
      DeviceSerial = device.serialId,
      DeviceSize = diskSizeBytes,
      DevicesConnectionConfig = deviceConnectionConfig,
      TargetAlias = target.alias
    };
  }

  /// <summary>
  /// Adds partners to an existing device on the main node. An image device is detached and
  /// recreated as an HA device together with its sync partners. An existing HA device gets each new
  /// sync partner added one at a time. Either way, a witness is added last.
  /// </summary>
  private Device AddPartner(
    Server miverelServer,
    Device device,
    MiverelStorageNodeParam mainNode,
    MiverelStorageNodeParam[] partnersNodes,
    bool majorityFailoverStrategy = false)
  {
    // The journal settings come from the main node's own mode and path, not from a method
    // argument.
    var sylerixSyncJournalMode = ConvertSyncJournalMode(mainNode.SyncJournalMode, mainNode.SyncJournalPath);
    // The alias lookup opens a second connection to the main node through ExecuteMiverelCommand;
    // partner IQNs are then built from this alias rather than from the device name.
    var mainTargetAlias = ExecuteMiverelCommand(mainNode,
      server => GetTarget(server, device.targetId)).alias;

    FillPartnersInfo(
      mainTargetAlias,
      partnersNodes,
      out var partnersInfo);

    // Only sync partners are passed when the HA device is created or extended; the witness entry
    // stays in partnersInfo for the final step.
    var haSyncPartners = partnersInfo.Where(x => x.type == HaNodeType.Sync).ToArray();

    // Partners already attached are filtered out, sync entries by IQN and node entries by
    // TargetName. Then new plus existing partners may not exceed two; with one existing partner,
    // two new ones (3 in total) throw, while one new one (2 in total) is accepted.
    if (device is HaDevice)
    {
      var currentHaPartners = miverelServer.GetHaPartners(device.name);
      haSyncPartners = haSyncPartners.Where(sp => !currentHaPartners.Any(hp => hp.target == sp.target)).ToArray();
      partnersNodes = partnersNodes.Where(pn => !currentHaPartners.Any(hp => hp.target == pn.TargetName)).ToArray();

      if (partnersNodes.Length + currentHaPartners.Length > 2)
      {
        throw new Exception("Max partners limited");
      }
    }


    // Computed after the filtering above, so a witness that is already attached does not count as
    // a new witness.
    bool noWitness = partnersNodes.All(p => !p.Witness);

    // An image device may take at most two partners. It is detached from its target first, because
    // CreateHaDevice recreates it under the same name and target name with a full initial sync.
    if (device is ImgDevice)
    {
      // IMG device adding partner - convert to HA
      if (partnersNodes.Length > 2)
      {
        throw new Exception("Max partners limited");
      }

      miverelServer.DetachDevice(device.targetName, device.name);

      var asyncChannels = BuildPartnersConnection(
        device.name,
        false,
        mainNode);

      // Any witness, or an explicit majority request, selects NodeMajority; otherwise Heartbeat is
      // used. A witness with majorityFailoverStrategy false still gives NodeMajority.
      var failoverType = !noWitness || majorityFailoverStrategy ? HaFailoverType.NodeMajority : HaFailoverType.Heartbeat;
      device = miverelServer.CreateHaDevice(
        device.name,
        null,
        device.targetName,
        HaNodeType.Sync,
        failoverType,
        asyncChannels.ToArray(),
        sylerixSyncJournalMode,
        haSyncPartners,
        HaSyncType.Full
        );
    }// end if is ImgDevice
    else if (device is HaDevice)
    {
      var failoverStrategy = (device as HaDevice).failoverType;
      // The check runs before any sync partner is added, so a refused witness leaves the device as
      // it was.
      if (failoverStrategy != HaFailoverType.NodeMajority && !noWitness)
        throw new Exception("Only NodeMajority strategy for add witness partner");

      // For each new sync partner, its parameters get the partner-side channels built from
      // ConnectionsFromPartners, the main-side channels come from ConnectionsToPartners, and the
      // loop waits until existing non-witness partners report a sync channel before adding the
      // partner.
      foreach (var partner in haSyncPartners)
      {
        var storageNodePartner = partnersNodes.FirstOrDefault(p => p.TargetName == partner.target);
        var partnerParams = partnersInfo.FirstOrDefault(x => x.addr == partner.addr);

        /* Partners HB channels */
        partnerParams.channels = string.Join(",", BuildPartnersConnection(
          mainTargetAlias,
          true,
          storageNodePartner).Select(c => c.channels));

        var partnersChannels = BuildPartnersConnection(
          mainTargetAlias,
          false,
          storageNodePartner);

        var validChannels = WaitChannels(miverelServer, device.name, validateSyncChannel);
        validChannels.Wait();

        miverelServer.AddHaPartner(
          device.name,
          partnersChannels.ToArray(),
          [],
          sylerixSyncJournalMode,
          partnerParams);
      }
    } // end if is HaDevice

    // Before the witness is added, waits until every non-witness partner reports a sync channel,
    // for up to ten minutes. The witness is then added with channels from the witness node's
    // ConnectionsToPartners.
    if (!noWitness)
    {
      _logger.LogInformation($"Start waiting for partner node sync channels valid for device '{device.name}'.");
      var syncWaitTask = WaitChannels(miverelServer, device.name, validateSyncChannel);
      syncWaitTask.Wait();
      _logger.LogInformation($"Waiting for partner node synchronization of device '{device.name}' was completed. [Successfully: {!syncWaitTask.IsCanceled}]");

      var witnessNode = partnersNodes.FirstOrDefault(p => p.Witness);
      var witnessInfo = partnersInfo.FirstOrDefault(x => x.type == HaNodeType.Witness);

      var witness = BuildPartnersConnection(
        mainTargetAlias,
        false,
        witnessNode);

      miverelServer.AddHaPartner(
        device.name,
        witness.ToArray(),
        [],
        sylerixSyncJournalMode,
        witnessInfo);
    }


    return device;
  }

  /// <summary>
  /// Runs on the main node with its own credentials, finds the device by exact id, adds the
  /// partners and converts the result. Every non-timeout failure, including a missing device,
  /// reaches the caller as MiveRelClientException.
  /// </summary>
  public MiverelDevice AddPartner(
    string diskId,
    MiverelStorageNodeParam mainNode,
    MiverelStorageNodeParam[] partnersNodes,
    bool majorityFailoverStrategy = false)
  {
    return ExecuteMiverelCommandWithResult(mainNode, server =>
    {
      var imgDevice = server.Devices.FirstOrDefault(x => x.id.Equals(diskId));
      if (imgDevice is null)
      {
        throw new Exception("Device not found");
      }

      var haDevice = AddPartner(
        server,
        imgDevice,
        mainNode,
        partnersNodes,
        majorityFailoverStrategy);

      return MiverelConvertHelper.GetMiverelDevice(haDevice, mainNode.Ip, _logger);
    });
  }

  /// <summary>
  /// Builds one ChannelsHaPartner per entry of the chosen connection list: ConnectionsFromPartners
  /// when the flag is true, otherwise ConnectionsToPartners. The IQN is made from the entry's IP
  /// and the given name, and the sync channels come before the heartbeat channels.
  /// </summary>
  private List<ChannelsHaPartner> BuildPartnersConnection(
    string deviceName,
    bool connectionsFromPartners,
    MiverelStorageNodeParam node)
  {
    var result = new List<ChannelsHaPartner>();
    var connectionList = connectionsFromPartners ? node.ConnectionsFromPartners : node.ConnectionsToPartners;
    foreach (var item in connectionList)
    {
      var iqn = BuildIQN(item.Ip, deviceName);

      var sync = item.Interfaces.Where(x => x.Type == SyncInterfaceType.SYNC).Select(x => $"{x.Ip}:sync:3260:1").ToArray();
      var heartbeat = item.Interfaces.Where(x => x.Type == SyncInterfaceType.HEARTBEAT).Select(x => $"{x.Ip}:heartbeat:3260:1").ToArray();

      var channels = string.Join(",", sync.Union(heartbeat));

      var partnerConnection = new ChannelsHaPartner()
      {
        iqn = iqn,
        channels = channels,
      };

      result.Add(partnerConnection);
    }

    return result;
  }

  private static string BuildIQN(string ip, string deviceName)
  {
    return string.Format("iqn.2008-08.com.miverelsoftware:{0}-{1}", ip, deviceName).ToLower();
  }

  /// <summary>
  /// Creates an image device on the main node's path, turns it into an HA device with all sync
  /// partners in one call, and adds a witness after the sync channels are up. It then collects
  /// heartbeat addresses for the main node and every partner and returns the device with its target
  /// alias.
  /// </summary>
  private MiverelDeviceInfo CreateHaDisk(
    Server miverelServer,
    string diskName,
    decimal diskSizeBytes,
    MiverelStorageNodeParam mainNode,
    MiverelStorageNodeParam[] partnersNodes,
    CacheMode cacheMode,
    decimal cacheSizeBytes,
    BlockSize blockSize,
    SyncJournalMode syncJournalMode,
    bool majorityFailoverStrategy = false)
  {
    var cm = ConvertCacheMode(cacheMode);
    var sectorSize = ConvertBlockSize(blockSize);
    var sylerixSyncJournalMode = ConvertSyncJournalMode(syncJournalMode, mainNode.SyncJournalPath);
    var diskDevice = miverelServer.CreateImageFileDevice(
      (ulong)diskSizeBytes, diskName, mainNode.Path, sectorSize, cm, (ulong)cacheSizeBytes, null);

    var noWitness = partnersNodes.All(p => !p.Witness);

    // Partner IQNs are built from diskName here, the same name used for the main node's channel
    // IQNs.
    FillPartnersInfo(
        diskName,
        partnersNodes,
        out var partnersInfo);

    // Main nodes channels list
    var mainNodeChannelsList = BuildPartnersConnection(diskName, false, mainNode);

    var haSyncPartners = partnersInfo.Where(x => x.type == HaNodeType.Sync).ToArray();

    var failoverType = !noWitness || majorityFailoverStrategy ? HaFailoverType.NodeMajority : HaFailoverType.Heartbeat;

    // The main target's IQN is derived from the main node IP and the name the server gave the new
    // image device.
    var targetIqn = BuildIQN(mainNode.Ip, diskDevice.name);

    var haDevice = miverelServer.CreateHaDevice(
      diskDevice.name,
      null,
      targetIqn,
      HaNodeType.Sync,
      failoverType,
      mainNodeChannelsList.ToArray(),
      sylerixSyncJournalMode,
      haSyncPartners,
      HaSyncType.Full
      );

    // The witness is added only after the sync partners report a sync channel, polling for up to
    // ten minutes.
    if (!noWitness)
    {
      var validChannels = WaitChannels(miverelServer, haDevice.name, validateSyncChannel);
      validChannels.Wait();

      _logger.LogInformation($"Add Witness Node.");
      var witnessNode = partnersNodes.FirstOrDefault(p => p.Witness);
      var witnessInfo = partnersInfo.FirstOrDefault(x => x.type == HaNodeType.Witness);

      var witness = BuildPartnersConnection(
        diskName,
        false,
        witnessNode);

      miverelServer.AddHaPartner(
        haDevice.name,
        witness.ToArray(),
        [],
        sylerixSyncJournalMode,
        witnessInfo);

      _logger.LogInformation($"Witness partner has been successfully added.");
    }

    // Unlike CreateSimpleDisk, every heartbeat interface of the main node is listed here.
    var heartbeatIP = mainNode.SyncInterfaces
      .Where(p => p.Type == SyncInterfaceType.HEARTBEAT)
      .Select(x => x.Ip)
      .ToList();

    var deviceConnectionConfig = new List<MiverelDeviceConnectionConfig>()
    {
      new()
      {
        TargetIQN = haDevice.targetName,
        HeartbeatInterface = heartbeatIP.Count == 0 ? [] : [.. heartbeatIP]
      }
    };

    // Appends one entry per partner reported by the server after creation, including a witness,
    // each with its heartbeat IPs rebuilt from octets.
    GenerateDeviceConfig(miverelServer, haDevice, deviceConnectionConfig);

    // Resolved on a separate connection to the main node by the HA device's target id.
    var targetAlias = ExecuteMiverelCommand(mainNode, server => GetTarget(server, haDevice.targetId)).alias;

    _logger.LogInformation("Target '" + targetAlias + "' found");


    return new MiverelDeviceInfo
    {
      DeviceName = haDevice.name,
      DeviceSerial = haDevice.serialId,
      DeviceSize = diskSizeBytes,
      DevicesConnectionConfig = deviceConnectionConfig,
      TargetAlias = targetAlias
    };
  }

  /// <summary>
  /// Reads the partners back from the server and appends their IQNs and heartbeat addresses to the
  /// list the caller passed in.
  /// </summary>
  private void GenerateDeviceConfig(
    Server miverelServer,
    Device haDevice,
    List<MiverelDeviceConnectionConfig> devicesConnectionConfig)
  {
    var haPartners = miverelServer.GetHaPartners(haDevice.name);

    foreach (var item in haPartners)
    {
      devicesConnectionConfig.Add(new()
      {
        TargetIQN = item.target,
        HeartbeatInterface = item.hbChannels.Any()
          ? [.. item.hbChannels.Select(p => $"{p.ip.b1}.{p.ip.b2}.{p.ip.b3}.{p.ip.b4}")]
          : [],
      });
    }
  }

  /// <summary>
  /// Builds one partner parameter set per node, with address "ip:port" or the bare IP when the port
  /// is 0, its path, sync journal directory and an IQN from its IP and diskName. Witness nodes take
  /// their channels from ConnectionsFromPartners, sync nodes from ConnectionsToPartners.
  /// </summary>
  private void FillPartnersInfo(
    string diskName,
    MiverelStorageNodeParam[] partnersNodes,
    out List<HaPartnerParams> partnersInfo)
  {
    partnersInfo = new List<HaPartnerParams>();

    foreach (var node in partnersNodes)
    {
      var syncOnly = node.Witness;

      var partnerInfo = new HaPartnerParams
      {
        addr = node.Port != 0 ? $"{node.Ip}:{node.Port}" : node.Ip,
        type = node.Witness ? HaNodeType.Witness : HaNodeType.Sync,
        location = node.Path,
        target = BuildIQN(node.Ip, diskName),
        channels = string.Join(",", BuildPartnersConnection(diskName, syncOnly, node).Select(c => c.channels)),
        pathDirSyncJournal = node.SyncJournalPath
      };

      partnersInfo.Add(partnerInfo);
    }
  }

  private async Task WaitSynchronizedPartners(Server miverelServer, Device haDevice, bool waitUntilSynchronized = false)
  {
    await WaitSynchronizedPartners(miverelServer, haDevice.name, waitUntilSynchronized);
  }

  /// <summary>
  /// Polls the partners once a second until every non-witness partner is Synchronized or ten
  /// minutes pass. The delay runs after each check, so success still costs one extra second. A
  /// timeout only logs a warning, with no exception. With no non-witness partners, All is true
  /// after the first poll.
  /// </summary>
  private Task WaitSynchronizedPartners(Server miverelServer, string haName, bool waitUntilSynchronized)
  {
    var waitSyncCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
    return Task.Run(async () =>
    {
      if (!waitUntilSynchronized)
      {
        _logger.LogWarning($"Wait synchronization partners for current operation is turn off.");
        return;
      }

      var partnersSyncSuccess = false;
      HaPartner[] haPartners;
      do
      {
        haPartners = miverelServer.GetHaPartners(haName);

        partnersSyncSuccess = haPartners
          .Where(x => x.type != HaNodeType.Witness)
          .All(p => p.syncStatus == HaSyncStatus.Synchronized);


        await Task.Delay(TimeSpan.FromSeconds(1));
      } while (!partnersSyncSuccess && !waitSyncCancellation.IsCancellationRequested);

      if (waitSyncCancellation.IsCancellationRequested && !partnersSyncSuccess)
      {
        _logger.LogWarning($"WaitSynchronizedPartners timeout");
      }
    }, waitSyncCancellation.Token);
  }

  /// <summary>
  /// Like WaitSynchronizedPartners, but tests the given predicate and sleeps only while it still
  /// fails, so an already-passing state returns without delay. A timeout only logs a warning.
  /// </summary>
  private Task WaitChannels(Server miverelServer, string haName, Func<HaPartner, bool> predicate)
  {
    var waitSyncCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
    return Task.Run(async () =>
    {
      var syncChannelSuccess = false;
      HaPartner[] haPartners;
      do
      {
        haPartners = miverelServer.GetHaPartners(haName);

        syncChannelSuccess = haPartners
          .Where(x => x.type != HaNodeType.Witness)
          .All(predicate);

        if (!syncChannelSuccess)
        {
          await Task.Delay(TimeSpan.FromSeconds(1));
        }
      } while (!syncChannelSuccess && !waitSyncCancellation.IsCancellationRequested);

      if (waitSyncCancellation.IsCancellationRequested && !syncChannelSuccess)
      {
        _logger.LogWarning($"WaitSyncChannels timeout");
      }
    }, waitSyncCancellation.Token);
  }

  /// <summary>
  /// Asks the server once a second whether the maintenance command has completed and stops on
  /// completion or after twenty minutes, logging a warning in the timeout case.
  /// </summary>
  private Task WaitMaintenanceState(Server miverelServer, string device, ulong idCmd)
  {
    var waitSyncCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(20));
    return Task.Run(async () =>
    {
      var isCompleted = false;
      while (true)
      {
        miverelServer.IsCompletedSwitchMaintenanceMode(device, idCmd, out isCompleted);
        if (isCompleted)
        {
          break;
        }

        await Task.Delay(TimeSpan.FromSeconds(1));
        if (waitSyncCancellation.IsCancellationRequested)
        {
          _logger.LogWarning($"WaitMaintenanceState timeout");
          break;
        }

      }
    }, waitSyncCancellation.Token);
  }

  /// <summary>
  /// Ascending and stable, so the node with the lowest Priority value comes first and ties keep
  /// their input order.
  /// </summary>
  private IEnumerable<MiverelStorageNodeParam> OrderNodesByPriority(IEnumerable<MiverelStorageNodeParam> storageNodes) =>
    storageNodes.OrderBy(p => p.Priority);

  /// <summary>
  /// Returns null when no target has this id.
  /// </summary>
  private Target GetTarget(Server miverelServer, string targetId)
  {
    return miverelServer.Targets.FirstOrDefault(target => target.id == targetId);
  }

  /// <summary>
  /// Any value other than the three listed is logged as a warning and sent as None.
  /// </summary>
  private swapi.CacheMode ConvertCacheMode(CacheMode cacheMode)
  {
    switch (cacheMode)
    {
      case CacheMode.WriteBack: return swapi.CacheMode.WriteBack;
      case CacheMode.WriteThrough: return swapi.CacheMode.WriteThrough;
      case CacheMode.None: return swapi.CacheMode.None;
      default:
        _logger.LogWarning($"Not supported cache mode: '{cacheMode}'");
        return swapi.CacheMode.None;
    }
  }

  /// <summary>
  /// The two disk modes use a file journal in the given directory. RAM and any unlisted mode use a
  /// RAM journal with no strategy and an empty path, ignoring the path argument.
  /// </summary>
  private HaSettingsSyncJournal ConvertSyncJournalMode(SyncJournalMode syncJournalMode, string path)
  {
    switch (syncJournalMode)
    {
      case SyncJournalMode.DiskContinuous:
        return new HaSettingsSyncJournal { typeJournal = TypeSyncJournal.File, typeStrategy = TypeSyncStrategy.Continous, pathDir = path };
      case SyncJournalMode.DiskFailure:
        return new HaSettingsSyncJournal { typeJournal = TypeSyncJournal.File, typeStrategy = TypeSyncStrategy.Failure, pathDir = path };
      case SyncJournalMode.RAM:
      default:
        return new HaSettingsSyncJournal { typeJournal = TypeSyncJournal.Ram, typeStrategy = TypeSyncStrategy.None, pathDir = "" };
    }
  }

  /// <summary>
  /// Any value other than Chap or MutualChap maps to AuthType.None.
  /// </summary>
  private static AuthType GetSylerixChapAuthType(MiverelAuthTypeChap chapType) => chapType switch
  {
    MiverelAuthTypeChap.MutualChap => AuthType.MutualChap,
    MiverelAuthTypeChap.Chap => AuthType.Chap,
    _ => AuthType.None,
  };

  /// <summary>
  /// Only 4096 is mapped to a different size; every other value, including unknown ones, becomes
  /// 512.
  /// </summary>
  private SectorSize ConvertBlockSize(BlockSize blockSize)
  {
    switch (blockSize)
    {
      case BlockSize.Size512:
        return SectorSize.Size512;
      case BlockSize.Size4096:
        return SectorSize.Size4096;
      default:
        return SectorSize.Size512;
    }
  }

  /// <summary>
  /// Keeps the first two backslash-separated segments: "D:\pool\disk.img" gives "D:\pool", and a
  /// path with no backslash comes back unchanged. Any error, such as a null path, is logged and the
  /// input is returned.
  /// </summary>
  private string GetDiskName(string filepath)
  {
    try
    {
      return string.Join(@"\", filepath.Split(@"\").Take(2));
    }
    catch (Exception e)
    {
      _logger.LogDebug(e.Message);
      LogErrorMessage(e, nameof(GetDiskName));
    }

    return filepath;
  }

  /// <summary>
  /// Collects the distinct two-segment prefixes of device file paths that differ from the pool's
  /// own prefix and adds each one's total and free size. Devices at "E:\vols\a.img" and
  /// "E:\vols\b.img" add "E:\vols" once. Any failure is logged and the totals summed so far are
  /// returned.
  /// </summary>
  private MiverelStoragePool GetOtherDisksInfo(Server miverelServer, MiverelStoragePool miverelStoragePool)
  {
    try
    {
      var disknames = GetTargets().Where(x => x.Device != null).Select(x => GetDiskName(x.Device.FilePath)).Where(x => x != GetDiskName(miverelStoragePool.StoragePoolPath)).Distinct();

      foreach (var diskname in disknames)
      {
        var diskSize = miverelServer.GetDiskSize(diskname);

        miverelStoragePool.Size += diskSize.total;
        miverelStoragePool.SizeRemaining += diskSize.free;
      }
    }
    catch (Exception e)
    {
      _logger.LogDebug(e.Message);
      LogErrorMessage(e, nameof(GetOtherDisksInfo));
    }

    return miverelStoragePool;
  }

  /// <summary>
  /// Both problems are reported together; an empty login and an empty password give "Login is
  /// empty.Password is empty.".
  /// </summary>
  private void ValidateCredentials(string login, string password)
  {
    if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
    {
      string message = string.Empty;
      if (string.IsNullOrEmpty(login))
      {
        message += "Login is empty.";
      }

      if (string.IsNullOrEmpty(password))
      {
        message += "Password is empty.";
      }

      throw new System.Security.Authentication.InvalidCredentialException(message);
    }
  }

  /// <summary>
  /// Null or empty input gives null. Otherwise only the text before the first space is parsed, with
  /// the invariant culture and the exact yyyy-MM-dd format.
  /// </summary>
  private DateTime? ConvertExpirationDate(string expirationDate)
  {
    if (string.IsNullOrEmpty(expirationDate))
    {
      return null;
    }

    var newDate = expirationDate.Split(" ").First();
    if (!DateTime.TryParseExact(newDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
    {
      _logger.LogError($"Can't parse '{expirationDate}' to date");
      return result;
    }

    return result;
  }

  /// <summary>
  /// Zero means success. Any other code takes the library's last error message, logs it with the
  /// code and throws it as MiveRelClientException.
  /// </summary>
  private void CheckError(int error)
  {
    if (error == 0)
    {
      return;
    }

    string errorMessage = GetLastErrorMessage();
    _logger.LogError($"MiveRelClient action failed: [ Error code: {error}, message: {errorMessage}]");
    throw new MiveRelClientException(errorMessage);
  }

  /// <summary>
  /// Only Sync and Heartbeat are mapped; any other value throws NotSupportedException.
  /// </summary>
  private sylerix.swapi.HaChannelType MapChannelType(HaChannelType channelType)
  {
    return channelType switch
    {
      HaChannelType.Sync => sylerix.swapi.HaChannelType.Sync,
      HaChannelType.Heartbeat => sylerix.swapi.HaChannelType.Heartbeat,
      _ => throw new NotSupportedException("Not supported channel type")
    };
  }
  #endregion private methods
}
