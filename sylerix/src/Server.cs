/*
 * Wraps one native connection handle from swapi in an object whose members each forward to one
 * swapi function, passing the stored handle first. The constructor opens the connection and fills
 * the handle, and later calls read it. Dispose or the finalizer closes the handle and sets it to
 * IntPtr.Zero. Every swapi result code goes through ProcessError, which turns a nonzero code into
 * an exception, so a caller gets either a value or a thrown error. Array results arrive as native
 * array wrappers and are converted to managed arrays before they are returned.
 */
using System;


namespace sylerix
{
    /// <summary>
    /// Implements IDisposable so a caller can close the connection at a known point with using; the
    /// finalizer also closes the handle when Dispose has not run.
    /// </summary>
    public class Server : IDisposable
    {
        /// <summary>
        /// Opaque native connection handle written by swapi.Connect; IntPtr.Zero marks a closed
        /// handle, which Dispose checks so that a second call does nothing.
        /// </summary>
        IntPtr handle;

        /// <summary>
        /// Zero means success and returns at once; any other value throws a plain Exception whose
        /// message comes from swapi.GetLastErrorMessage. It runs directly after each swapi call,
        /// with no other swapi call in between. The numeric code itself is not stored in the
        /// exception.
        /// </summary>
        void ProcessError(int err)
        {
            if (err == 0)
                return;

            throw new Exception(swapi.GetLastErrorMessage());
        }

        /// <summary>
        /// If swapi.Connect returns nonzero, ProcessError throws inside the constructor, so the
        /// caller never receives the object. Both timeout values are passed to Connect unchanged.
        /// </summary>
        public Server(string addr, string login = "root", string password = "miverel", uint timeoutSend = 10000, uint timeoutRecv = 20000)
        {
            var err = swapi.Connect(addr, login, password, timeoutSend, timeoutRecv, out handle);
            ProcessError(err);
        }

        /// <summary>
        /// The result of CloseHandle is ignored here, so a failed close raises nothing from the
        /// finalizer; the field is then cleared.
        /// </summary>
        ~Server()
        {
            swapi.CloseHandle(handle);
            handle = IntPtr.Zero;
        }

        public void Dispose()
        {
            // A zero handle means the connection was already closed, so repeated Dispose calls
            // return without calling swapi.
            if (handle == IntPtr.Zero)
                return;

            var err = swapi.CloseHandle(handle);
            // If CloseHandle fails, ProcessError throws before the next two lines run. The handle
            // then stays set and finalization stays pending. Only a successful close clears the
            // handle and suppresses the finalizer.
            ProcessError(err);
            handle = IntPtr.Zero;
            // Suppressing finalization stops the finalizer from closing the same handle a second
            // time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each read of this and the other get-only properties makes a fresh swapi call and caches
        /// nothing, so two reads can return different values and each read can throw.
        /// </summary>
        public string HostName
        {
            get
            {
                string name;
                var err = swapi.GetHostName(handle, out name);
                ProcessError(err);

                return name;
            }
        }


        public swapi.ServiceInfoBanner VersionInfo
        {
            get
            {
                swapi.ServiceInfoBanner banner;
                var err = swapi.GetVersionInfo(handle, out banner);
                ProcessError(err);

                return banner;
            }
        }

        /// <summary>
        /// Get and set use separate swapi functions. The setter passes value as given and throws
        /// through ProcessError if swapi returns nonzero.
        /// </summary>
        public string StoragePool
        {
            get
            {
                string result;
                var err = swapi.GetStoragePool(handle, out result);
                ProcessError(err);

                return result;
            }

            set
            {
                var err = swapi.SetStoragePool(handle, value);
                ProcessError(err);
            }
        }


        public swapi.SystemInfo SystemInfo
        {
            get
            {
                swapi.SystemInfo systemInfo;
                var err = swapi.GetSystemInfo(handle, out systemInfo);
                ProcessError(err);

                return systemInfo;
            }
        }

        public swapi.LicenseInfo License
        {
            get
            {
                swapi.LicenseInfo licenseInfo;
                var err = swapi.GetLicenseInfo(handle, out licenseInfo);
                ProcessError(err);

                return licenseInfo;
            }
        }


        public void SetLicense(string filePath)
        {
            var err = swapi.SetLicense(handle, filePath);
            ProcessError(err);
        }

        public void RemoveLicense()
        {
            var err = swapi.RemoveLicense(handle);
            ProcessError(err);
        }

        /// <summary>
        /// swapi fills a NativeArray, and GetArray&lt;NetInterface&gt; turns it into a managed
        /// array. Every array-returning member uses this pattern except Devices and
        /// GetTargetSessions.
        /// </summary>
        public swapi.NetInterface[] NetInterfaces
        {
            get
            {
                swapi.NativeArray nativeArray;
                var err = swapi.GetNetInterfaces(handle, out nativeArray);
                ProcessError(err);

                return nativeArray.GetArray<swapi.NetInterface>();
            }
        }

        /// <summary>
        /// The Mgmt and Iscsi policy properties call the same swapi get and set functions and
        /// differ only in the AclScope they pass.
        /// </summary>
        public bool DefaultACLPolicyMgmt
        {
            get
            {
                bool isAllowAll;
                ProcessError(swapi.GetDefaultACLPolicy(handle, swapi.AclScope.Mgmt, out isAllowAll));

                return isAllowAll;
            }
            set
            {
                ProcessError(swapi.SetDefaultACLPolicy(handle, swapi.AclScope.Mgmt, value));
            }
        }

        public bool DefaultACLPolicyIscsi
        {
            get
            {
                bool isAllowAll;
                ProcessError(swapi.GetDefaultACLPolicy(handle, swapi.AclScope.Iscsi, out isAllowAll));

                return isAllowAll;
            }
            set
            {
                ProcessError(swapi.SetDefaultACLPolicy(handle, swapi.AclScope.Iscsi, value));
            }
        }

        /// <summary>
        /// Each array goes out with its length, read from .Length and cast to uint, so sources,
        /// destinations and targets must be non-null. A null array throws NullReferenceException
        /// before swapi is reached. For example, two sources, an empty destinations array and one
        /// target pass counts 2, 0 and 1.
        /// </summary>
        public void AddAclRecord(string name, string[] sources, string[] destinations, swapi.AclScope scope,
            swapi.AclAction action, int position, string[] targets)
        {
            var err = swapi.AddAclRecord(handle, name, sources, (uint)sources.Length, destinations, (uint)destinations.Length,
                scope, action, position, targets, (uint)targets.Length);
            ProcessError(err);
        }

        public void RemoveAclRecord(string id, swapi.AclScope scope)
        {
            ProcessError(swapi.RemoveAclRecord(handle, id, scope));
        }

        /// <summary>
        /// Uses the same array-plus-count marshalling as AddAclRecord. id and scope are passed
        /// along with the new name, action and the three arrays.
        /// </summary>
        public void UpdateAclRecord(string id, swapi.AclScope scope, string name, string[] sources, string[] destinations,
            swapi.AclAction action, string[] targets)
        {
            var err = swapi.UpdateAclRecord(handle, id, scope, name, sources, (uint)sources.Length, destinations, (uint)destinations.Length,
                action, targets, (uint)targets.Length);
            ProcessError(err);
        }

        /// <summary>
        /// position defaults to -1 and goes to swapi unchanged; no range check is done on this
        /// side.
        /// </summary>
        public void OrderAclRecord(string id, swapi.AclScope scope, int position = -1)
        {
            ProcessError(swapi.OrderAclRecord(handle, id, scope, position));
        }

        public void ClearAclRecords(swapi.AclScope scope)
        {
            ProcessError(swapi.ClearAclRecords(handle, scope));
        }

        /// <summary>
        /// Management and iSCSI records come from the same swapi call but convert to different
        /// element types, AclRule and AclRuleIscsi. The scope and the type argument of GetArray
        /// therefore have to match.
        /// </summary>
        public swapi.AclRule[] ACLRecordsMgmt
        {
            get
            {
                swapi.NativeArray nativeArray;
                ProcessError(swapi.GetACLRecords(handle, swapi.AclScope.Mgmt, out nativeArray));

                return nativeArray.GetArray<swapi.AclRule>();
            }
        }

        public swapi.AclRuleIscsi[] ACLRecordsIscsi
        {
            get
            {
                swapi.NativeArray nativeArray;
                ProcessError(swapi.GetACLRecords(handle, swapi.AclScope.Iscsi, out nativeArray));

                return nativeArray.GetArray<swapi.AclRuleIscsi>();
            }
        }

        /// <summary>
        /// When omitted, namePeer and secretPeer default to empty strings rather than null, and
        /// those empty strings are what swapi receives.
        /// </summary>
        public void AddChap(string target, string nameLocal, string secretLocal, string namePeer = "", string secretPeer = "")
        {
            ProcessError(swapi.AddChap(handle, target, nameLocal, secretLocal, namePeer, secretPeer));
        }

        public void RemoveChap(string id)
        {
            ProcessError(swapi.RemoveChap(handle, id));
        }

        public swapi.Chap[] Chaps
        {
            get
            {
                swapi.NativeArray nativeArray;
                ProcessError(swapi.ListChap(handle, out nativeArray));

                return nativeArray.GetArray<swapi.Chap>();
            }
        }

        /// <summary>
        /// When omitted, all four credential strings default to empty; type and the other arguments
        /// are forwarded as given.
        /// </summary>
        public void SetHaAuthParams(string device, string partner, swapi.AuthType type, string nameLocal = "", string secretLocal = "", string namePeer = "", string secretPeer = "")
        {
            ProcessError(swapi.SetHaAuthParams(handle, device, partner, type, nameLocal, secretLocal, namePeer, secretPeer));
        }

        /// <summary>
        /// Devices uses a DevicesArray whose GetArray takes no type argument, unlike the generic
        /// NativeArray used by the other list members.
        /// </summary>
        public swapi.Device[] Devices
        {
            get
            {
                swapi.DevicesArray nativeArray;
                var err = swapi.GetDevices(handle, out nativeArray);
                ProcessError(err);

                return nativeArray.GetArray();
            }
        }

        public swapi.Target[] Targets
        {
            get
            {
                swapi.NativeArray nativeArray;
                var err = swapi.GetTargets(handle, out nativeArray);
                ProcessError(err);

                return nativeArray.GetArray<swapi.Target>();
            }
        }


        public swapi.DirItem[] ListDir(string path)
        {
            swapi.NativeArray nativeArray;
            var err = swapi.ListDir(handle, path, out nativeArray);
            ProcessError(err);

            return nativeArray.GetArray<swapi.DirItem>();
        }

        public void DeleteFile(string path)
        {
            var err = swapi.DeleteFile(handle, path);
            ProcessError(err);
        }

        /// <summary>
        /// swapi returns total and free as two out values, which are copied into a new DiskSize
        /// with no arithmetic on them.
        /// </summary>
        public swapi.DiskSize GetDiskSize(string path)
        {
            ulong total;
            ulong free;
            var err = swapi.GetDiskSize(handle, path, out total, out free);
            ProcessError(err);

            return new swapi.DiskSize() { total = total, free = free };
        }

        public swapi.VolumeProps GetDiskProps(string path)
        {
            swapi.VolumeProps props;
            var err = swapi.GetDiskProps(handle, path, out props);
            ProcessError(err);

            return props;
        }

        /// <summary>
        /// A null name lets the node make the target's IQN.
        /// </summary>
        public swapi.Target CreateTarget(string alias, string name = null)
        {
            swapi.Target target;
            var err = swapi.CreateTarget(handle, alias, name, out target);
            ProcessError(err);

            return target;
        }

        /// <summary>
        /// The session list arrives as a NativeArrayStr and is returned as a plain string array.
        /// </summary>
        public string[] GetTargetSessions(string target)
        {
            swapi.NativeArrayStr nativeArray;
            var err = swapi.GetTargetSessions(handle, target, out nativeArray);
            ProcessError(err);

            return nativeArray.GetArray();
        }

        public void AttachDevice(string target, string device)
        {
            var err = swapi.TargetAttachDevice(handle, target, device);
            ProcessError(err);
        }

        public void DetachDevice(string target, string device)
        {
            var err = swapi.TargetDetachDevice(handle, target, device);
            ProcessError(err);
        }

        public void DisconnectInitiator(string target, string iqnInitiator)
        {
            ProcessError(swapi.DisconnectInitiator(handle, target, iqnInitiator));
        }

        /// <summary>
        /// Only size is required. The other arguments default to null, Size512, CacheMode.None and
        /// a cache size of 0, and all of them are forwarded to swapi.
        /// </summary>
        public swapi.ImgDevice CreateImageFileDevice(ulong size, string name = null,
         string location = null, swapi.SectorSize sector = swapi.SectorSize.Size512,
         swapi.CacheMode cacheMode = swapi.CacheMode.None, ulong cacheSize = 0,
         string cache2 = null)
        {
            swapi.ImgDevice imgDevice;
            var err = swapi.CreateImageFileDevice(handle, size, name, location, sector, cacheMode, cacheSize, cache2, out imgDevice);
            ProcessError(err);

            return imgDevice;
        }

        public swapi.HaDevice CreateHaDevice(string storage, string name, string target,
            swapi.HaNodeType type, swapi.HaFailoverType failover, swapi.ChannelsHaPartner[] channels,
            swapi.HaSettingsSyncJournal settingsSyncJournal, swapi.HaPartnerParams[] @params,
            swapi.HaSyncType syncType, string syncSource = null, swapi.ProgressProc callback = null)
        {
            swapi.HaDevice haDevice;
            ProcessError(swapi.CreateHaDevice(handle, storage, name, target, type, failover, channels, (uint)channels.Length, settingsSyncJournal,
                @params, (uint)@params.Length, syncType, syncSource, callback, out haDevice));

            return haDevice;
        }

        public swapi.HaPartner AddHaPartner(string device, swapi.ChannelsHaPartner[] channelsToNewPartner,
            swapi.ChannelsHaPartner[] channelsToExistPartners, swapi.HaSettingsSyncJournal settingsSyncJournal,
            swapi.HaPartnerParams @params)
        {
            swapi.HaPartner haPartner;

            var err = swapi.AddHaPartner(handle, device, channelsToNewPartner, (uint)channelsToNewPartner.Length, channelsToExistPartners,
                (uint)channelsToExistPartners.Length, settingsSyncJournal, @params, out haPartner);

            ProcessError(err);

            return haPartner;
        }

        /// <summary>
        /// targets goes out with its length, so an empty array passes a count of 0 and a null one
        /// throws before swapi is called.
        /// </summary>
        public void RemoveHaPartners(string device, string[] targets, bool removeData)
        {
            ProcessError(swapi.RemoveHaPartners(handle, device, targets, (uint)targets.Length, removeData));
        }

        public void RemoveDevice(string name, bool removeData = false, bool force = false)
        {
            var err = swapi.RemoveDevice(handle, name, removeData, force);
            ProcessError(err);
        }

        public void RemoveTarget(string name, bool force = false)
        {
            var err = swapi.RemoveTarget(handle, name, force);
            ProcessError(err);
        }

        public void ResizeDevice(string name, ulong newSize)
        {
            var err = swapi.ResizeDevice(handle, name, newSize);
            ProcessError(err);
        }

        /// <summary>
        /// Unlike the ACL and HA methods, this one does not take the path count from pathes.Length;
        /// count is forwarded exactly as the caller supplies it.
        /// </summary>
        public void ModifySettingsSyncJournal(string device, swapi.TypeSyncJournal typeJournal,
            swapi.TypeSyncStrategy typeStrategy, string[] pathes, uint count)
        {
            var err = swapi.ModifySettingsSyncJournal(handle, device, typeJournal, typeStrategy, pathes, count);
            ProcessError(err);
        }

        /// <summary>
        /// The idCmd written here is an input to IsCompletedSwitchMaintenanceMode, together with
        /// the device name. That method therefore needs an earlier call to this one.
        /// </summary>
        public void SwitchMaintenanceMode(string device, bool on, bool force, out ulong idCmd)
        {
            ProcessError(swapi.SwitchMaintenanceMode(handle, device, on, force, out idCmd));
        }

        /// <summary>
        /// The result comes back through an out bool rather than a return value. When ProcessError
        /// throws, the caller never reads completed.
        /// </summary>
        public void IsCompletedSwitchMaintenanceMode(string device, ulong idCmd, out bool completed)
        {
            ProcessError(swapi.IsCompletedSwitchMaintenanceMode(handle, device, idCmd, out completed));
        }

        /// <summary>
        /// syncShareInPercentage is an unsigned value sent to swapi unchanged; no range check is
        /// done here.
        /// </summary>
        public void SetSyncPriority(string device, uint syncShareInPercentage)
        {
            var err = swapi.SetSyncPriority(handle, device, syncShareInPercentage);
            ProcessError(err);
        }

        public void MarkSynchronized(string device)
        {
            ProcessError(swapi.MarkSynchronized(handle, device));
        }

        /// <summary>
        /// Returns whatever string swapi writes for the named device parameter. Both name and param
        /// are passed through as given.
        /// </summary>
        public string GetDeviceParam(String name, string param)
        {
            string value;
            var err = swapi.GetDeviceParam(handle, name, param, out value);
            ProcessError(err);

            return value;
        }

        public swapi.HaPartner[] GetHaPartners(string device)
        {
            swapi.NativeArray arr;

            var err = swapi.GetHaPartners(handle, device, out arr);
            ProcessError(err);

            return arr.GetArray<swapi.HaPartner>();
        }

        public void SyncHaDevice(string device, swapi.HaSyncType type, string source)
        {
            var err = swapi.SyncHaDevice(handle, device, type, source);
            ProcessError(err);
        }

        public void AddHaPartnerChannel(string device, string partnerIqn, string ip, ushort port, swapi.HaChannelType type)
        {
            ProcessError(swapi.AddHaPartnerChannel(handle, device, partnerIqn, ip, port, type));
        }

        public void RemoveHaPartnerChannel(string device, string partnerIqn, string ip, ushort port, swapi.HaChannelType type)
        {
            ProcessError(swapi.RemoveHaPartnerChannel(handle, device, partnerIqn, ip, port, type));
        }

        /// <summary>
        /// VtlPatterns is returned just as swapi fills it, with no array conversion, unlike the
        /// NativeArray-based members; ListVtlTapes works the same way.
        /// </summary>
        public swapi.VtlPatterns ListVtlPatterns()
        {
            swapi.VtlPatterns patterns;
            ProcessError(swapi.ListVtlPatterns(handle, out patterns));

            return patterns;
        }

        public swapi.VtlDevice CreateVtlDevice(string pattern, string name, string location, bool fillStorageSlotsWithEmptyTapes)
        {
            swapi.VtlDevice device;
            ProcessError(swapi.CreateVtlDevice(handle, pattern, name, location, fillStorageSlotsWithEmptyTapes, out device));

            return device;
        }

        /// <summary>
        /// count, both sizes and the unlimited flag are forwarded unchanged; this method checks no
        /// relation between maxSizeMb and partSizeMb.
        /// </summary>
        public void CreateVtlTape(string device, swapi.TapeType type, string barcode, string location, int count,
            ulong maxSizeMb, ulong partSizeMb, bool unlimited)
        {
            ProcessError(swapi.CreateVtlTape(handle, device, type, barcode, location, count, maxSizeMb, partSizeMb, unlimited));
        }

        /// <summary>
        /// The three flags go to swapi as separate arguments, and their meaning is left entirely to
        /// swapi.
        /// </summary>
        public void DeleteVtlTape(string device, string barcode, bool deleteFiles, bool forget, bool deleteFromCloud)
        {
            ProcessError(swapi.DeleteVtlTape(handle, device, barcode, deleteFiles, forget, deleteFromCloud));
        }

        public void RemoveVtlTape(string device, string barcode, int slot)
        {
            ProcessError(swapi.RemoveVtlTape(handle, device, barcode, slot));
        }

        public void InsertVtlTape(string device, string barcode, int slot, string pathDirTapesLocation)
        {
            ProcessError(swapi.InsertVtlTape(handle, device, barcode, slot, pathDirTapesLocation));
        }

        /// <summary>
        /// barcode, location and offlineShelf are forwarded as given, and the filled VtlTapes value
        /// is returned without conversion.
        /// </summary>
        public swapi.VtlTapes ListVtlTapes(string device, string barcode, string location, bool offlineShelf)
        {
            swapi.VtlTapes tapes;
            ProcessError(swapi.ListVtlTapes(handle, device, barcode, location, offlineShelf, out tapes));

            return tapes;
        }

        public void WriteProtectVtlTape(string device, string barcode, bool protect)
        {
            ProcessError(swapi.WriteProtectVtlTape(handle, device, barcode, protect));
        }
    }
}
