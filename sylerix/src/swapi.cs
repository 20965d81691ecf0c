/*
 * Binds a native library loaded as "swapi" through P/Invoke and maps the records it returns onto
 * managed classes with sequential layout. Connect writes out a handle that most other imports take
 * as their first argument, and every import returns an int status code. Records that carry
 * variable-length lists embed a NativeArray, which is a count and a pointer. That list stays as
 * native memory until its first GetArray call converts it to a managed array and caches it behind
 * a GCHandle kept in the same pointer field. Dispose walks down these nested lists, and
 * DevicesArray picks each device's concrete class from its type field before marshaling it.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace sylerix
{
	/// <summary>
	/// Holds no static state beyond the SWOK constant. Each native result, and the native memory
	/// behind it, belongs to the object a call writes out, and that object releases it on Dispose
	/// or finalization.
	/// </summary>
	public static class swapi
	{

#pragma warning disable CS0649
#pragma warning disable CA1815

		/// <summary>
		/// Every enum here gives each member an explicit value, because the values cross the native
		/// boundary as ints. Members may be reordered without effect, but changing a value changes
		/// what is sent or read.
		/// </summary>
		public enum ImgState
		{
			NotInit = 0,
			Ready = 1,
			Creating = 2,
			Initializing = 3,
			Mounting = 4,
			InitFailed = 5,
		}

		/// <summary>
		/// Each value is the sector size in bytes, so a member casts straight to its byte count.
		/// For example, (int)SectorSize.Size4096 is 4096, and None is 0.
		/// </summary>
		public enum SectorSize
		{
			None = 0,
			Size512 = 512,
			Size4096 = 4096,
		}

		public enum CacheMode
		{
			None = 0,
			WriteBack = 1,
			WriteThrough = 2,
		}

		public enum XCopyMode
		{
			None = 0,
			VAAI = 1,
			ODX = 2,
			ODXandVAAI = 3,
			Global = 4,
		}

		/// <summary>
		/// UnmarshalDevice switches on this value to choose the managed record class. The three
		/// SPTI values all map to the plain Device class, and any value outside 0 to 10 makes it
		/// throw.
		/// </summary>
		public enum DeviceType
		{
			ImageFile = 0,
			LSFS = 1,
			RAM = 2,
			LWC = 3,
			HA = 4,
			VTL = 5,
			DiskBridge = 6,
			VirtualDVD = 7,

			SPTIDisk = 8,
			SPTIDvd = 9,
			SPTIUnknown = 10
		};

		public enum DeviceBusType
		{
			Unknown = 0,
			SCSI = 1,
			ATAPI = 2,
			ATA = 3,
			IEEE1394 = 4,
			SSA = 5,
			FIBER = 6,
			USB = 7,
			RAID = 8,
			iSCSI = 9,
			SAS = 10,
			SATA = 11,
			SD = 12,
			MMC = 13,
			Virtual = 14,
			BackedVirtual = 15,
			Spaces = 16,
			NVMe = 17,
		};

		public enum DeviceState
		{
			Active = 0,
			NonActive = 1,
			NotLicensed = 2,
			Disabled = 3,
			Closing = 4,
		};

		public enum TypeSyncJournal
		{
			None = 0,
			Ram = 1,
			File = 2,
		};

		public enum TypeSyncStrategy
		{
			None = 0,
			Failure = 1,
			Continous = 2,
		}

		public enum TargetType
		{
			Standard = 0,
			Vvols = 1,
		}

		public enum LsfsMountStatus
		{
			Incomplete = 0,
			Complete = 1,
			Creating = 2,
			Mounting = 3,
		}

		public enum LsfsReplState
		{
			Starting = 0,
			Running = 1,
			Stopped = 2,
			Stopping = 3,
			Suspended = 4,
		}

		public enum LsfsDeviceMode
		{
			Unknown = 0,
			Normal = 1,
			Readonly = 2,
			NoDedupl = 3,
			IncBackup = 4,
			Cow = 5,
			CowDiscard = 6,
			Management = 7,
			Maintenance = 8,
		}

		public enum LsfsHashType
		{
			SHA1 = 0,
			SHA256 = 1
		}

		public enum HaSyncType
		{
			Unknown = 0,
			Full = 1,
			Fast = 2,
			Clear = 3,
			Stop = 4,
			Snapshot = 5,
			FullSnapshot = 6,
			FullHash = 7
		}

		public enum HaAluaAccState
		{
			Optimized = 0,
			NonOptimized = 1,
			Standby = 2,
			Unavailable = 3,
			LBD = 4,
			Offline = 14,
			Transition = 15,
			Unknown = 255
		}

		/// <summary>
		/// No member has the value 0: values start at 1 and Unknown is -1. A zero-filled field of
		/// this type, such as an unset trackerStatus, therefore has no named member.
		/// </summary>
		public enum HaReplStatus
		{
			Sending = 1,
			Waiting = 2,
			Error = 3,
			Stopped = 4,
			Unknown = -1
		}

		public enum HaSyncStatus
		{
			Unknown = 0,
			Synchronized = 1,
			InProgress = 2,
			NotSynchronized = 3,
		}

		public enum HaChannelType
		{
			Sync = 0,
			Heartbeat = 1,
		}

		/// <summary>
		/// The values after Unknown are distinct powers of two, 1 through 16, even though the enum
		/// carries no Flags attribute.
		/// </summary>
		public enum HaNodeType
		{
			Unknown = 0,
			Sync = 1,
			Async = 2,
			Heartbeat = 4,
			Witness = 8,
			SIS = 16
		}

		public enum HaMnModeStatus
		{
			Off = 0,
			On = 1,
			InProgressOn = 2,
			InProgressOff = 3,
		}

		public enum HaFailoverType
		{
			Heartbeat = 0,
			NodeMajority = 1,
		}

		/// <summary>
		/// The values are not contiguous. 27, 30 and 33 to 39 have no member, and the last two
		/// members sit at 1001 and 1002, so a cast from a native int can produce an unnamed value.
		/// </summary>
		public enum LicenseType
		{
			Free = 0,
			Server = 1,
			VTL = 2,
			EntLim = 3,
			EntUnlim = 4,
			EntHaLim = 5,
			EntHaUnlim = 6,
			Custom = 7,
			Unlim = 8,
			NativeSanFree = 9,
			HaNativeSan = 10,
			HaForHyperVFree = 11,
			HaForHyperV = 12,
			HaForEsxiFree = 13,
			HaForEsxi = 14,
			HaPlusAsyncReplica = 15,
			HaForHyperVVMFree = 16,
			Ha2Free = 17,
			CoreFree = 18,
			CoreTrial = 19,
			VTLOnly = 20,
			VsaForEsx = 21,
			HaVirtualSanFree = 22,
			VtlWasabi = 23,
			VtlB2 = 24,
			TapeRedirector = 25,
			VsaFreeStandalone = 26,
			VsaSanNas = 28,
			VirtualSan_KvmFree = 29,
			VirtualSan_VsphereCommercial = 31,
			VirtualSan_Free = 32,
			VirtualSan_HypervCommercial = 35,
			Virtual_BackupAppliance = 40,
			BackupAppliance = 41,
			VeeamRepoFree = 42,

			NvmfInitiator = 1001,
			NvmfInitiatorFree = 1002
		}

		public enum AclScope
		{
			Mgmt = 0,
			Iscsi = 1
		}

		public enum AclAction
		{
			Allow = 0,
			Deny = 1
		}

		public enum AuthType
		{
			None = 0,
			Chap = 1,
			MutualChap = 2
		}

		public enum TapeType
		{
			Undefined = 0,
			LTO1 = 1,
			LTO2 = 2,
			LTO3 = 3,
			LTO4 = 4,
			LTO5 = 5,
			LTO6 = 6,
			LTO7 = 7,
			LTO8 = 8,
		}

		public enum LogLevel
		{
			Disabled = 0,
			Error = 1,
			Warning = 2,
			Info = 3,
			Debug = 4
		}

		// place in __cdecl to avoid stack clean-up problem
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void LoggerProc(long time_ms, string source, LogLevel level, string message);

		// place in __cdecl to avoid stack clean-up problem
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int ProgressProc(uint progress, string description);

		private	const int SWOK = 0;

		#region Native API

		/// <summary>
		/// Every import in this class names its Sw-prefixed entry point and uses StdCall; only the
		/// two callback delegates above use Cdecl. No import except SetLogger sets CharSet, so
		/// string arguments go as ANSI, which is the DllImport default.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetLastErrorCode", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetLastErrorCode();

		/// <summary>
		/// For a string return value, the marshaler copies the native string and then frees it with
		/// CoTaskMemFree. The native side must therefore allocate it with the COM task allocator.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetLastErrorMessage", CallingConvention = CallingConvention.StdCall)]
		public static extern string GetLastErrorMessage();

		/// <summary>
		/// Writes out the handle taken by the calls below, and CloseHandle releases it. timeoutSend
		/// and timeoutRecv are passed through unchanged.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwConnect", CallingConvention = CallingConvention.StdCall)]
		public static extern int Connect(string addr, string login, string password, uint timeoutSend, uint timeoutRecv, out IntPtr handle);

		[DllImport("swapi", EntryPoint = "SwCloseHandle", CallingConvention = CallingConvention.StdCall)]
		public static extern int CloseHandle(IntPtr handle);

		[DllImport("swapi", EntryPoint = "SwGetHostName", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetHostName(IntPtr handle, out string hostname);

		/// <summary>
		/// For an out parameter of a class type, the marshaler creates the managed object and
		/// copies the native record into it field by field. Its string fields are copied at that
		/// moment.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetVersionInfo", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetVersionInfo(IntPtr handle, out ServiceInfoBanner info);

		[DllImport("swapi", EntryPoint = "SwGetStoragePool", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetStoragePool(IntPtr handle, out string path);

		[DllImport("swapi", EntryPoint = "SwSetStoragePool", CallingConvention = CallingConvention.StdCall)]
		public static extern int SetStoragePool(IntPtr handle, string path);

		[DllImport("swapi", EntryPoint = "SwGetSystemInfo", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetSystemInfo(IntPtr handle, out SystemInfo info);

		[DllImport("swapi", EntryPoint = "SwGetLicenseInfo", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetLicenseInfo(IntPtr handle, out LicenseInfo license);

		[DllImport("swapi", EntryPoint = "SwSetLicense", CallingConvention = CallingConvention.StdCall)]
		public static extern int SetLicense(IntPtr handle, string path);

		[DllImport("swapi", EntryPoint = "SwRemoveLicense", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveLicense(IntPtr handle);

		/// <summary>
		/// The NativeArray written out here holds only a count and a native pointer. The caller
		/// must call GetArray&lt;T&gt; with this list's record type before disposing it, because
		/// NativeArray.Dispose on its own would convert the block at the NativeObject layout.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetNetInterfaces", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetNetInterfaces(IntPtr handle, out NativeArray itfs);

		/// <summary>
		/// A bool parameter without MarshalAs uses the default 4-byte BOOL marshaling, unlike the
		/// one-byte I1 bool fields in the records.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetDefaultACLPolicy", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetDefaultACLPolicy(IntPtr handle, AclScope scope, out bool policy);

		[DllImport("swapi", EntryPoint = "SwSetDefaultACLPolicy", CallingConvention = CallingConvention.StdCall)]
		public static extern int SetDefaultACLPolicy(IntPtr handle, AclScope scope, bool policy);

		/// <summary>
		/// Each string array travels with a count, which the native side takes as its length,
		/// because only a pointer to the array is passed. A count must not exceed its array's
		/// length: two sources, for example, go with countSrc 2.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwAddAclRecord", CallingConvention = CallingConvention.StdCall)]
		public static extern int AddAclRecord(IntPtr handle,
			string name, string[] sources, uint countSrc, string[] destinations, uint countDst, AclScope scope, AclAction action, int position, string[] targets, uint countTargets);

		[DllImport("swapi", EntryPoint = "SwRemoveAclRecord", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveAclRecord(IntPtr handle,
			string id, AclScope scope);

		/// <summary>
		/// Here scope comes right after id and before the name and lists. This differs from
		/// AddAclRecord, where scope follows the destination count.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwUpdateAclRecord", CallingConvention = CallingConvention.StdCall)]
		public static extern int UpdateAclRecord(IntPtr handle,
			string id, AclScope scope, string name, string[] sources, uint countSrc, string[] destinations, uint countDst, AclAction action, string[] targets, uint countTargets);

		/// <summary>
		/// position is a signed int, as it is in AddAclRecord.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwOrderAclRecord", CallingConvention = CallingConvention.StdCall)]
		public static extern int OrderAclRecord(IntPtr handle,
			string id, AclScope scope, int position);

		[DllImport("swapi", EntryPoint = "SwClearAclRecords", CallingConvention = CallingConvention.StdCall)]
		public static extern int ClearAclRecords(IntPtr handle,
			AclScope scope);

		[DllImport("swapi", EntryPoint = "SwGetACLRecords", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetACLRecords(IntPtr handle,
			AclScope scope, out NativeArray records);

		[DllImport("swapi", EntryPoint = "SwAddChap", CallingConvention = CallingConvention.StdCall)]
		public static extern int AddChap(IntPtr handle,
			string target, string nameLocal, string secretLocal, string namePeer, string secretPeer);

		[DllImport("swapi", EntryPoint = "SwRemoveChap", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveChap(IntPtr handle,
			string id);

		[DllImport("swapi", EntryPoint = "SwListChap", CallingConvention = CallingConvention.StdCall)]
		public static extern int ListChap(IntPtr handle,
			out NativeArray chaps);

		[DllImport("swapi", EntryPoint = "SwSetHaAuthParams", CallingConvention = CallingConvention.StdCall)]
		public static extern int SetHaAuthParams(IntPtr handle,
			string device, string partner, AuthType type, string nameLocal, string secretLocal, string namePeer, string secretPeer);


		// Struct

		[StructLayout(LayoutKind.Sequential)]
		public class ScsiInquiry : NativeObject
		{
			public readonly string vendorId;
			public readonly string productId;
			public readonly string productRev;
		}

		/// <summary>
		/// Base layout of every device record. Subclasses append their own fields after these, so
		/// type sits at the same offset in every device, and UnmarshalDevice relies on that. Field
		/// order here is the native order: adding, removing or reordering a field shifts every
		/// later offset, in this class and in all subclasses.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class Device : NativeObject
		{
			public readonly string name;
			public readonly string id;
			public readonly DeviceType type;
			public readonly DeviceBusType busType;
			public readonly string serialId;
			public readonly string eui64Id;
			public readonly string naa64Id;
			public readonly string header;
			/// <summary>
			/// I1 marshals this bool as a single byte. Without it the default 4-byte BOOL would be
			/// used, and every later field would shift.
			/// </summary>
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool mounted;
			public readonly string targetName;
			public readonly string targetId;
			public readonly string parent;
			public readonly string storage;
			public readonly DeviceState state;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool reservation;
			public readonly int numaNode;
			public readonly int adapter;
			public readonly int bus;
			public readonly int scsiLun;
		}

		/// <summary>
		/// Its fields follow the last Device field, scsiLun, in the same native record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class ImgDevice : Device
		{
			public readonly string file;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool buffering;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool async;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool readOnly;
			public readonly ImgState imgState;
			public readonly uint sizeLow;
			public readonly uint sizeHigh;
			public readonly SectorSize logicalSector;
			public readonly SectorSize physicalSector;
			public readonly CacheMode cacheMode;
			public readonly ulong cacheSize;
			public readonly uint cacheExp;
			public readonly uint cacheUsage;
			public readonly uint cacheHits;
			public readonly CacheMode cacheMode2;
			public readonly ulong cacheSize2;
			public readonly uint cacheUsage2;
			public readonly uint cacheHits2;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class TapeInfo : NativeObject
		{
			public readonly string location;
			public readonly string barcode;
			public readonly string type;
			public readonly string used;
			public readonly string size;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool deduplication;
			public readonly string dedupRatio;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool writeProtected;
			public readonly string path;
		}

		/// <summary>
		/// A tape on the offline shelf. Bit 0x02000000 of state marks it write protected.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class OfflineTapeInfo : NativeObject
		{
			public readonly string barcode;
			public readonly string size;
			public readonly string type;
			public readonly string used;
			public readonly string path;
			public readonly int state;
		}

		/// <summary>
		/// Overrides Items so that NativeArray.Dispose converts the block at the OfflineTapeInfo
		/// layout. When disposing is true, the inherited Dispose then disposes each tape record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class OfflineShelfList : NativeArray
		{
			public OfflineTapeInfo[] GetArray()
			{
				return GetArray<OfflineTapeInfo>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		/// <summary>
		/// Overrides Dispose but not Items. Conversion therefore always happens at the TapeInfo
		/// layout through GetArray.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class TapesInfoList : NativeArray
		{
			public TapeInfo[] GetArray()
			{
				return GetArray<TapeInfo>();
			}

			/// <summary>
			/// Unlike NativeArray.Dispose, this disposes every TapeInfo in both paths, including
			/// when the call comes from a finalizer.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					// A zero pointer means the list was already disposed, or was never read while
					// empty, so there is nothing left to release.
					if (ptr == IntPtr.Zero) return;

					// If the native block has not been converted yet, GetArray converts it now,
					// destroys and frees the native records, and caches the array. The handle
					// freed below is therefore always the managed one.
					foreach (var p in GetArray())
						p.Dispose(disposing);

					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Both tape lists are embedded by value. Each is marshaled inline as a count followed by a
		/// pointer, at the position where its private field is declared.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class VtlDevice : Device
		{
			public readonly int driveType;
			public readonly int slotstrans;
			public readonly int slotsdrive;
			public readonly int slotsimpexp;
			public readonly int slotsstorage;
			public readonly int slotsavailable;

			/// <summary>
			/// Embedded native list of the tapes on the offline shelf.
			/// </summary>
			private readonly OfflineShelfList _offlineshelf;
			/// <summary>
			/// The first read converts and frees the native block, and later reads return the same
			/// cached array. After the list is disposed, a read returns an empty array.
			/// </summary>
			public OfflineTapeInfo[] offlineshelf
			{
				get { return _offlineshelf.GetArray(); }
			}

			private readonly TapesInfoList _tapesinfo;
			public TapeInfo[] tapesinfo
			{
				get { return _tapesinfo.GetArray(); }
			}

			public readonly int tapesfree;
			public readonly int tapesincloud;
			public readonly int cloudreplicatorready;

			[MarshalAs(UnmanagedType.I1)]
			public readonly bool createTapeOnExport;

			public readonly string awskey;
			public readonly string awsregion;
			public readonly string awssecretkey;
			public readonly string awsbucket;
			public readonly string serviceurl;

			[MarshalAs(UnmanagedType.I1)]
			public readonly bool awsready;

			public readonly int replicationtarget;
			public readonly int timestart;
			public readonly int timeglassier;
			public readonly int timearchieve;
			public readonly int timedelete;
			public readonly string tapespath;

			/// <summary>
			/// The base Device holds no nested lists, so only the tape lists need to be released
			/// here.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					// Each list's Dispose returns at once when its pointer is already zero, so
					// disposing this device twice releases nothing twice.
					_offlineshelf.Dispose(disposing);
					_tapesinfo.Dispose(disposing);
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class LwcDevice : Device
		{
			public readonly ulong flags;
			public readonly string DataPath;
			public readonly string page;
			public readonly string mapping;
			public readonly string clock;
			public readonly uint sizeLow;
			public readonly uint sizeHigh;
			public readonly SectorSize logicalSector;
			public readonly SectorSize physicalSector;
			public readonly CacheMode cacheMode;
			public readonly ulong cacheSize;
			public readonly uint cacheExp;
			public readonly uint cacheUsage;
			public readonly uint cacheHits;
			public readonly CacheMode cacheMode2;
			public readonly ulong cacheSize2;
			public readonly uint cacheUsage2;
			public readonly uint cacheHits2;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class RamDisk : Device
		{
			public readonly uint size;
			public readonly SectorSize logicalSector;
			public readonly SectorSize physicalSector;
		}

		/// <summary>
		/// Its fields follow Device's in the same record. The enum fields are read as 4-byte ints
		/// and the I1 bools as single bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class HaDevice : Device
		{
			public readonly string haSerialId;
			public readonly HaSyncStatus syncStatus;
			public readonly uint syncPercent;
			public readonly HaSyncType syncType;
			public readonly uint syncTimeElaps;
			public readonly uint syncTimeEstim;
			public readonly uint priority;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool removedFromPartners;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool storageExtend;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool storageSnapshot;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool storageReady;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool storageReadonly;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool SMISHidden;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool autosync;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool waitingAutosync;
			public readonly uint autosyncPriority;
			public readonly HaMnModeStatus maintenanceMode;
			public readonly uint syncTrafficShare;
			public readonly HaAluaAccState aluaGroupState;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool tracker;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool trackerFrozen;
			public readonly string trackerStorage;
			public readonly ulong trackerMountTime;
			public readonly string trackerMountSnapshot;
			public readonly HaReplStatus trackerStatus;
			public readonly uint trackerPending;
			public readonly ulong trackerReplicated;
			public readonly ulong trackerReplicating;
			public readonly ulong trackerScheduled;
			public readonly HaNodeType nodeType;
			public readonly uint sizeLow;
			public readonly uint sizeHigh;
			public readonly SectorSize logicalSector;
			public readonly SectorSize physicalSector;
			public readonly CacheMode cacheMode;
			public readonly ulong cacheSize;
			public readonly uint cacheExp;
			public readonly uint partnersCount;
			public readonly HaFailoverType failoverType;
			public readonly string pathDirSyncJournal;
			public readonly TypeSyncStrategy typeSyncStrategy;
		}

		/// <summary>
		/// Four 16-bit fields, 8 bytes in all. A record that embeds this class marshals it inline
		/// rather than as a pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class IpAddress : NativeObject
		{
			public readonly Int16 b1;
			public readonly Int16 b2;
			public readonly Int16 b3;
			public readonly Int16 b4;
		};

		/// <summary>
		/// ip is embedded inline, so on the native side port follows its 8 bytes at offset 8, and
		/// the one-byte valid follows at offset 10. Pack = 8 only caps alignment, and no field here
		/// needs more than 2.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		public class HaChannelInfo : NativeObject
		{
			public readonly IpAddress ip;
			public readonly ushort port;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool valid;
		}

		/// <summary>
		/// Same conversion and disposal scheme as TapesInfoList, at the HaChannelInfo layout. It is
		/// embedded twice in every HaPartner.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaPartChannelsInfo : NativeArray
		{
			public HaChannelInfo[] GetArray()
			{
				return GetArray<HaChannelInfo>();
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					if (ptr == IntPtr.Zero) return;

					foreach (var p in GetArray())
						p.Dispose(disposing);

					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// The two channel lists are embedded inline between storageType and syncConnection. Moving
		/// either private field moves its count and pointer in the native record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		public class HaPartner : NativeObject
		{
			public readonly string target;
			public readonly uint priority;
			public readonly HaNodeType type;
			public readonly string storageType;

			private readonly HaPartChannelsInfo _syncChannels;
			public HaChannelInfo[] syncChannels
			{
				get { return _syncChannels.GetArray(); }
			}

			private readonly HaPartChannelsInfo _hbChannels;
			public HaChannelInfo[] hbChannels
			{
				get { return _hbChannels.GetArray(); }
			}

			[MarshalAs(UnmanagedType.I1)]
			public readonly bool syncConnection;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool hbConnection;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool syncChannel;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool hbChannel;
			public readonly HaSyncStatus syncStatus;
			public readonly uint syncPercent;
			public readonly HaSyncType syncType;
			public readonly uint syncTimeElaps;
			public readonly uint syncTimeEstim;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool trackerFrozen;
			public readonly string trackerStorage;
			public readonly ulong trackerMountTime;
			public readonly string trackerMountSnapshot;
			public readonly AuthType authType;
			public readonly string chapLogin;
			public readonly string chapPassword;
			public readonly string mutualChapName;
			public readonly string mutualChapSecret;
			public readonly TypeSyncJournal typeSyncJournal;
			public readonly string pathSyncJournal;
			public readonly string pathDirSyncJournalRemote;

			/// <summary>
			/// Disposes both channel lists under this object's lock. The lists lock themselves as
			/// well, which is a separate lock on a separate object.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_syncChannels.Dispose(disposing);
					_hbChannels.Dispose(disposing);
				}
			}
		}

		/// <summary>
		/// Does not derive from NativeObject, so the per-record dispose in NativeArray.Dispose
		/// skips these items. val has no MarshalAs, so it takes the default 4-byte BOOL layout
		/// rather than one byte.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class LsfsActionsItem
		{
			public readonly string key;
			public readonly bool val;
		}

		/// <summary>
		/// Items converts the block at the LsfsActionsItem layout. The items hold no native lists
		/// of their own, so there is nothing to dispose inside them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class LsfsActions : NativeArray
		{
			public LsfsActionsItem[] GetArray()
			{
				return GetArray<LsfsActionsItem>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class LsfsDevice : Device
		{
			public readonly LsfsMountStatus mountStatus;
			public readonly uint mountProgress;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool snapshotsDisabled;
			public readonly string dataPath;
			public readonly string metadataPath;

			/// <summary>
			/// Embedded inline between metadataPath and DataCacheSize. The actions property
			/// converts it on first read.
			/// </summary>
			private readonly LsfsActions _actions;
			public LsfsActionsItem[] actions
			{
				get { return _actions.GetArray(); }
			}

			public readonly UInt64 DataCacheSize;
			public readonly UInt64 MetadataCacheSize;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool CacheMetadata;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool VerifyData;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool SupportDeletion;
			public readonly uint BlockSize;
			public readonly LsfsHashType HashType;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool IsReplicationRunning;
			public readonly string ReplicaDataPath;
			public readonly LsfsReplState ReplicaDataState;
			public readonly LsfsDeviceMode mode;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool IsReplicaOffLine;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool AutoDefrag;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool DeduplicationEnabled;
			public readonly int lun;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool IsDeviceASnapshot;
			public readonly string LastSnapshotID;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool SnapshotInProgress;
			public readonly uint SnapshotOffset;
			public readonly string SnapshotName;
			public readonly string SnapshotDescription;
			public readonly UInt64 SnapshotTime;

			public readonly string DedupRatio;
			public readonly uint DeviceFragmentationRatio;
			public readonly UInt64 DevicePhysicalSize;
			public readonly UInt64 DeviceUserDataSize;
			public readonly UInt64 DeviceMetadataSize;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool IsDefragExecuted;
			public readonly uint DefragProgress;

			public readonly CacheMode PMCacheMode;
			public readonly int PMCacheSizeMB;
			public readonly uint NumberOfWorkerThreads;
			public readonly string PerformanceHealthStatus;
			public readonly uint sizeLow;
			public readonly uint sizeHigh;
			public readonly SectorSize logicalSector;
			public readonly SectorSize physicalSector;
			public readonly CacheMode cacheMode;
			public readonly ulong cacheSize;
			public readonly uint cacheExp;
			public readonly uint cacheUsage;
			public readonly uint cacheHits;
			public readonly CacheMode cacheMode2;
			public readonly ulong cacheSize2;
			public readonly uint cacheUsage2;
			public readonly uint cacheHits2;

			/// <summary>
			/// Releases only the actions list, since this is the only list embedded in the record.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_actions.Dispose(disposing);
				}
			}
		}

		/// <summary>
		/// Adds no fields, so UnmarshalDevice marshals just the base Device fields for this device
		/// type.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class DiskBridge : Device
		{
		}

		[StructLayout(LayoutKind.Sequential)]
		public class VirtualDvd : Device
		{
			public readonly string file;
			public readonly string dvdType;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool buffering;
			public readonly string share;
			public readonly uint sessions;
		}

		/// <summary>
		/// Each pointer in its native block points to one ANSI string. All conversion and release
		/// come from NativeArrayStr.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class StrList : NativeArrayStr
		{
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class Target : NativeObject
		{
			public readonly string name;
			public readonly string id;
			public readonly string alias;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool clustered;
			public readonly int numaNode;

			/// <summary>
			/// Declared between numaNode and luns, so its count and pointer occupy that place in
			/// the native record. The devices property converts the list on first read.
			/// </summary>
			private readonly StrList _devices;
			public string[] devices
			{
				get { return _devices.GetArray(); }
			}

			public readonly string luns;
			public readonly int targetLun;
			public readonly string targetLunId;
			public readonly string eui64Id;
			public readonly string naa64Id;
			public readonly string deviceId;
			public readonly string deviceLun;
			public readonly string lunNumaNode;

			/// <summary>
			/// Releases the devices list, which converts it first if it has not been read, so its
			/// native strings are freed as well.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_devices.Dispose(disposing);
				}
			}
		}

		/// <summary>
		/// The out record of ListVtlPatterns consists of this single string list, with no other
		/// fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class VtlPatterns : NativeObject
		{
			private readonly StrList _patterns;
			public string[] patterns
			{
				get { return _patterns.GetArray(); }
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_patterns.Dispose(disposing);
				}
			}
		}

		/// <summary>
		/// The out record of ListVtlTapes is just this one string list.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class VtlTapes : NativeObject
		{
			private readonly StrList _tapesinuse;
			public string[] tapesinuse
			{
				get { return _tapesinuse.GetArray(); }
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_tapesinuse.Dispose(disposing);
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class ServiceInfoBanner : NativeObject
		{
			public readonly string descr;
			public readonly string version;
			public readonly string build;
			public readonly string type;
			public readonly string platform;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class PluginsList : NativeArrayStr
		{
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class LicenseInfo : NativeObject
		{
			/// <summary>
			/// Embedded inline, so the five string pointers of ServiceInfoBanner come first in the
			/// native record, before valid.
			/// </summary>
			public readonly ServiceInfoBanner serviceInfo;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool valid;
			public readonly string machineId;
			public readonly uint id;
			public readonly string name;
			public readonly string org;
			public readonly string issuer;
			public readonly LicenseType type;
			public readonly int hosts;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool free;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool trial;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool nfr;
			public readonly string expDate;
			public readonly string asmExpDate;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool asmExpired;
			public readonly string psExpDate;
			public readonly string psExpired;
			public readonly string flagsText;

			/// <summary>
			/// The two plugin lists sit inline between flagsText and adapters. Each property
			/// converts its own list on first read.
			/// </summary>
			private readonly PluginsList _plugins;
			public string[] plugins
			{
				get { return _plugins.GetArray(); }
			}
			private readonly PluginsList _pluginsUnlim;
			public string[] pluginsUnlim
			{
				get { return _pluginsUnlim.GetArray(); }
			}

			public readonly int adapters;
			public readonly int processors;
			public readonly UInt64 maxStorageMB;
			public readonly UInt64 attachedStorageMB;
			public readonly int servers;
			public readonly int majorVersion;
			public readonly int minorVersion;
			public readonly string signature;
			public readonly int activeCount;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool guiManagement;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool guiMonitoring;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool webFilesharesAllowed;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool webVcenterpluginAllowed;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool webBackuprepoAllowed;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool webSpdkNvmf;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool webSwVsan;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool isLocalConnectionForbidden;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool isLocalHypervisorForbidden;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool isLocalHypervisorDetected;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool webVtlAllowed;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool webHaAllowed;

			/// <summary>
			/// Releases both plugin lists. A list that was never read is converted first, so its
			/// native strings are freed.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_plugins.Dispose(disposing);
					_pluginsUnlim.Dispose(disposing);
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaChannel : NativeObject
		{
			public readonly IpAddress ip;
			public readonly HaChannelType type;
			public readonly ushort port;
			public readonly int priority;
		};

		/// <summary>
		/// Same conversion and disposal scheme as TapesInfoList, at the HaChannel layout.
		/// HaPartChannelsItem embeds one of these as its val.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaChannelsList : NativeArray
		{
			public HaChannel[] GetArray()
			{
				return GetArray<HaChannel>();
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					if (ptr == IntPtr.Zero) return;

					foreach (var p in GetArray())
						p.Dispose(disposing);

					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// A plain class rather than a NativeObject: it owns no native memory, and
		/// NativeArray.Dispose skips its items.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class HaPartPriosItem
		{
			public readonly int key;
			public readonly int val;
		};

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartPrios : NativeArray
		{
			public HaPartPriosItem[] GetArray()
			{
				return GetArray<HaPartPriosItem>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartTypesItem
		{
			public readonly int key;
			public readonly HaNodeType val;
		};

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartTypes : NativeArray
		{
			public HaPartTypesItem[] GetArray()
			{
				return GetArray<HaPartTypesItem>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaPartTargetsItem
		{
			public readonly int key;
			public readonly string val;
		};

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartTargets : NativeArray
		{
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaPartChannelsItem
		{
			public readonly int key;
			/// <summary>
			/// A list embedded by value, so each item in the native block carries a count and a
			/// pointer after its int key.
			/// </summary>
			public readonly HaChannelsList val;
		};

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartChannels : NativeArray
		{
			public HaPartChannelsItem[] GetArray()
			{
				return GetArray<HaPartChannelsItem>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartAuthTypesItem
		{
			public readonly int key;
			public readonly AuthType val;
		};

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartAuthTypes : NativeArray
		{
			public HaPartAuthTypesItem[] GetArray()
			{
				return GetArray<HaPartAuthTypesItem>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaPartAuthDataItem
		{
			public readonly int key;
			public readonly string val;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaPartAuthData : NativeArray
		{
		}

		/// <summary>
		/// A C# struct without a StructLayout attribute still gets sequential layout. Its strings
		/// marshal as ANSI pointers when it is passed in an array to CreateHaDevice or
		/// AddHaPartner.
		/// </summary>
		public struct ChannelsHaPartner
		{
			public string iqn;
			public string channels;
		}

		/// <summary>
		/// Passed in an array to CreateHaDevice and by value to AddHaPartner. Field order fixes the
		/// native layout here too.
		/// </summary>
		public struct HaPartnerParams
		{
			public string addr;
			public string user;
			public string password;
			public string name;
			public string storage;
			public string location;
			public string target;
			public HaNodeType type;
			public string channels;
			public string pathDirSyncJournal;
		}

		/// <summary>
		/// Passed by value to CreateHaDevice and AddHaPartner as a whole struct, not through a
		/// pointer.
		/// </summary>
		public struct HaSettingsSyncJournal
		{
			public TypeSyncJournal typeJournal;
			public TypeSyncStrategy typeStrategy;
			public string pathDir;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaTypeSyncJournalItem
		{
			public readonly int key;
			public readonly TypeSyncJournal val;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaTypeSyncJournal : NativeArray
		{
			public HaTypeSyncJournalItem[] GetArray()
			{
				return GetArray<HaTypeSyncJournalItem>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaTypeSyncStrategyItem
		{
			public readonly int key;
			public readonly TypeSyncStrategy val;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaTypeSyncStrategy : NativeArray
		{
			public HaTypeSyncStrategyItem[] GetArray()
			{
				return GetArray<HaTypeSyncStrategyItem>();
			}

			protected override Array Items()
			{
				return GetArray();
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaPathSyncJournalItem
		{
			public readonly int key;
			public readonly string val;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaPathSyncJournal : NativeArray
		{
		}

		[StructLayout(LayoutKind.Sequential)]
		public class CmdPending : NativeObject
		{
			public readonly ulong id;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class SystemInfo : NativeObject
		{
			public readonly string arch;
			public readonly ushort cpuCount;
			public readonly ushort osVersionMaj;
			public readonly ushort osVersionMin;
			public readonly uint build;
			public readonly string servicePack;
			public readonly ulong ramTotal;
			public readonly ulong ramAvailMB;
			public readonly ulong time;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class NetInterface : NativeObject
		{
			public readonly string ip;
			public readonly string mask;
			public readonly ushort port;
			public readonly UInt64 speed;
			public readonly string mac;
		};

		/// <summary>
		/// addr is an IpAddress embedded inline, so port follows its 8 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class AddrPort : NativeObject
		{
			public readonly IpAddress addr;
			public readonly ushort port;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class StarPackContainerInfo : NativeObject
		{
			public readonly string path;
			public readonly int lun;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool readOnly;
			public readonly UInt64 size;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool mounted;
			public readonly string deviceName;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class NumaNodeInfo : NativeObject
		{
			public readonly ushort node;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool valid;
			public readonly ushort cores;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class VolumeProps : NativeObject
		{
			public readonly string path;
			public readonly SectorSize logicalSector;
			public readonly SectorSize physicalSector;
			public readonly uint sectorAlign;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool ssd;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool thinProvisioned;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class StorageLimits : NativeObject
		{
			public readonly UInt32 current;
			public readonly UInt32 maximum;
			public readonly UInt32 available;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaActionInfo : NativeObject
		{
			public readonly string name;
			[MarshalAs(UnmanagedType.I1)]
			public readonly bool available;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaActionsList : NativeArray
		{
			public HaActionInfo[] GetArray()
			{
				return GetArray<HaActionInfo>();
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					if (ptr == IntPtr.Zero) return;

					foreach (var p in GetArray())
						p.Dispose(disposing);

					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		public struct DiskSize
		{
			public ulong total;
			public ulong free;
		}

		/// <summary>
		/// Its three enum fields use types declared just after it. Declaration order in C# does not
		/// affect the layout of this class.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class HaSnapshotInfo : NativeObject
		{
			public readonly uint id;
			public readonly string name;
			public readonly string description;
			public readonly UInt64 date;
			public readonly uint flags;
			public readonly HaSnapshotLocation location;
			public readonly uint lastError;
			public readonly HaSnapshotState state;
			public readonly HaSnapshotType type;
			public readonly int progress;
		}

		public enum HaSnapshotLocation
		{
			Local = 0,
			Remote = 1,
		};

		public enum HaSnapshotState
		{
			Unknown = -1,
			Complete = 0,
			Creating = 1,
			Failed = 2,
			Deleting = 3,
		};

		/// <summary>
		/// Values skip from 0 to 4, then double up to 16.
		/// </summary>
		public enum HaSnapshotType
		{
			User = 0,
			VSS = 4,
			System = 8,
			Scheduler = 16,
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class EventActionInfo : NativeObject
		{
			public readonly string cookie;
			public readonly uint maskCode;
			public readonly uint maskSeverity;
			public readonly uint eventCode;
			public readonly string type;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class HaPartnerAuthParams : NativeObject
		{
			public readonly string login;
			public readonly string password;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class DirItem : NativeObject
		{
			public readonly string name;
			public readonly string date;
			public readonly string time;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class AclList : NativeArrayStr
		{
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class StringsVB : NativeArrayStr
		{
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class StringsSC : NativeArrayStr
		{
		}

		/// <summary>
		/// The sources and destinations lists are embedded inline, each as a count and a pointer,
		/// between name and action.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		public class AclRule : NativeObject
		{
			public readonly string id;
			public readonly string name;

			private readonly AclList _sources;
			public string[] sources
			{
				get { return _sources.GetArray(); }
			}


			private readonly AclList _destinations;
			public string[] destinations
			{
				get { return _destinations.GetArray(); }
			}

			public readonly AclAction action;

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_sources.Dispose(disposing);
					_destinations.Dispose(disposing);
				}
			}
		}

		/// <summary>
		/// _targets follows action, the last AclRule field, so in the native record the targets
		/// list comes after the base rule's fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		public class AclRuleIscsi : AclRule
		{
			private readonly AclList _targets;
			public string[] targets
			{
				get { return _targets.GetArray(); }
			}

			/// <summary>
			/// Releases the targets list, then the sources and destinations lists through
			/// AclRule.Dispose.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_targets.Dispose(disposing);
					base.Dispose(disposing);
				}
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		public class Chap : NativeObject
		{
			public readonly string id;
			public readonly string target;
			public readonly string nameLocal;
			public readonly string secretLocal;
			public readonly string namePeer;
			public readonly string secretPeer;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class ItfsList : NativeArrayStr
		{
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class HaNodeItfs : NativeObject
		{
			public readonly string host;
			public readonly ushort port;

			private readonly ItfsList _interfaces;
			public string[] interfaces
			{
				get { return _interfaces.GetArray(); }
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					_interfaces.Dispose(disposing);
				}
			}
		}

		/// <summary>
		/// Root of the classes that own native memory. Dispose(bool) is the one hook that
		/// subclasses override. Dispose() calls it with true and removes the object from
		/// finalization, and the finalizer calls it with false.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NativeObject : IDisposable
		{
			/// <summary>
			/// Does nothing by default. A record without nested lists holds no native memory after
			/// marshaling, because its strings were already copied into managed strings.
			/// </summary>
			public virtual void Dispose(bool disposing) { }

			/// <summary>
			/// After this call the finalizer no longer runs, so all release must happen in
			/// Dispose(true).
			/// </summary>
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// The finalizer takes this object's lock, and the overrides take the same lock again.
			/// Monitor locks are reentrant, so that second lock succeeds on the same thread.
			/// </summary>
			~NativeObject()
			{
				lock (this)
				{
					Dispose(false);
				}
			}
		}

		/// <summary>
		/// Matches a native count followed by a pointer. qty and ptr are the only fields, and their
		/// order is the native order, whether the list comes back on its own or embedded in a
		/// record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NativeArray : NativeObject
		{
			/// <summary>
			/// Nonzero only while ptr still points at the native block of qty records. Every
			/// conversion sets it to 0, so qty != 0 means the block has not been converted yet.
			/// </summary>
			protected UInt32 qty = 0;
			/// <summary>
			/// Either the native block, while qty != 0, or the IntPtr form of a GCHandle to the
			/// converted managed array. Zero means there is nothing to release.
			/// </summary>
			protected IntPtr ptr = IntPtr.Zero;

			/// <summary>
			/// Converts on the first call and caches the result, so later calls return the same
			/// array. The cached array is cast back to T[], so every call on one list must use the
			/// same T, or a T whose array type the cached array can be cast to.
			/// </summary>
			public T[] GetArray<T>()
			{
				lock (this)
				{
					if (qty != 0)
					{
						T[] items = new T[qty];
						// SizeOf gives the native size of one record, including any lists embedded
						// in it. Records are laid out back to back at that stride.
						int size = Marshal.SizeOf<T>();
						for (int i = 0; i < qty; i++)
						{
							// Record i starts i * size bytes into the block. For example, qty = 3
							// with 24-byte records reads at offsets 0, 24 and 48.
							IntPtr p = IntPtr.Add(ptr, i * size);
							items[i] = Marshal.PtrToStructure<T>(p);
							// Frees what the native record points to, such as its strings, after
							// they have been copied. FreeCoTaskMem below releases only the block,
							// so those allocations would otherwise remain.
							Marshal.DestroyStructure<T>(p);
						}
						// The native block must have come from the COM task allocator for this
						// call to release it.
						Marshal.FreeCoTaskMem(ptr);
						// The handle keeps the managed array reachable, and its IntPtr form fits
						// in the same ptr field that held the native block.
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(items));
						qty = 0;
						return items;
					}

					// A list that came back with qty 0 and a zero ptr gets an empty cached array.
					// Callers therefore receive an empty array rather than null.
					if (ptr == IntPtr.Zero)
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(new T[]{}));

					// Reached with qty 0 and a nonzero ptr, which this class only sets after a
					// conversion, so ptr holds a handle here.
					GCHandle h = GCHandle.FromIntPtr(ptr);
					return (T[])h.Target;
				}
			}

			/// <summary>
			/// The records of the list, converted first if need be. A list class that knows its
			/// record type converts at that type here; a plain NativeArray is read by its caller,
			/// at the type the native call fills in, before it is disposed.
			/// </summary>
			protected virtual Array Items()
			{
				// The default converts at the NativeObject layout. A list read earlier at another
				// type has already been cached, and a cached array of NativeObject subclasses
				// casts to NativeObject[].
				return GetArray<NativeObject>();
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					if (ptr == IntPtr.Zero) return;

					// Converts any unconverted native block before releasing it. On Dispose each
					// record's own nested lists are then disposed before the handle is freed; the
					// finalizer leaves them to each record's own finalizer, as a caller may still
					// hold and read the records.
					var items = Items();
					if (disposing)
						foreach (var p in items)
							(p as NativeObject)?.Dispose(disposing);

					// Freeing the handle lets the collector reclaim the cached array. ptr is then
					// cleared, so a second Dispose returns at the first check.
					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// For lists whose native block is an array of pointers, one per entry, where each entry is
		/// a separate native allocation.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NativeArrayPtr : NativeArray
		{
			/// <summary>
			/// Protected, and hidden by the public GetArray of each subclass. Those subclasses call
			/// it to split the outer block into its entry pointers.
			/// </summary>
			protected IntPtr[] GetArray()
			{
				lock (this)
				{
					if (qty != 0)
					{
						IntPtr[] items = new IntPtr[qty];
						for (int i = 0; i < qty; i++)
							items[i] = Marshal.ReadIntPtr(ptr, i * IntPtr.Size);
						// Frees only the outer array of pointers. The entries stay allocated, and
						// the cached IntPtr[] still refers to them.
						Marshal.FreeCoTaskMem(ptr);
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(items));
						qty = 0;
						return items;
					}

					if (ptr == IntPtr.Zero)
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(new IntPtr[]{}));

					GCHandle ah = GCHandle.FromIntPtr(ptr);
					return (IntPtr[])ah.Target;
				}
			}

			/// <summary>
			/// Frees every entry pointer and then the handle. This matches lists whose cached array
			/// still holds raw pointers.
			/// </summary>
			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					if (ptr == IntPtr.Zero) return;

					var items = GetArray();
					for (int i = 0; i < items.Length; i++)
						Marshal.FreeCoTaskMem(items[i]);

					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// After conversion the handle holds a string[], so this class overrides Dispose instead of
		/// inheriting NativeArrayPtr.Dispose, which casts the cached array to IntPtr[].
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public class NativeArrayStr : NativeArrayPtr
		{
			/// <summary>
			/// Hides NativeArrayPtr.GetArray and returns strings. The first call converts, and
			/// later calls return the cached string[].
			/// </summary>
			public string[] GetArray()
			{
				lock (this)
				{
					if (qty != 0)
					{
						// The base call reads the pointers, frees the outer block, sets qty to 0,
						// and leaves ptr as a handle to the IntPtr[].
						var items = base.GetArray();
						string[] names = new string[items.Length];
						for (int i = 0; i < names.Length; i++)
						{
							// Copies the ANSI string, then frees its native memory. A zero entry
							// yields a null element in the result.
							names[i] = Marshal.PtrToStringAnsi(items[i]);
							Marshal.FreeCoTaskMem(items[i]);
						}
						// The temporary IntPtr[] handle is freed before ptr is replaced, so only
						// one handle is ever held per list.
						GCHandle.FromIntPtr(ptr).Free();
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(names));
						qty = 0;
					}

					// An empty list, qty 0 with nothing cached, gets an empty string[] rather than
					// null.
					if (ptr == IntPtr.Zero)
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(new string[]{}));

					GCHandle ah = GCHandle.FromIntPtr(ptr);
					return (string[])ah.Target;
				}
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					if (ptr == IntPtr.Zero) return;

					// Converting first frees every native string. Only the managed string[]
					// remains, and its handle is freed next.
					if (qty != 0) GetArray();

					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Its native block is an array of pointers, one per device record. The records can differ
		/// in size, because each device type has its own layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class DevicesArray : NativeArrayPtr
		{
			/// <summary>
			/// Converts through UnmarshalDevice, so each element's runtime class matches its type
			/// field. A caller can cast an element to HaDevice, VtlDevice and the other subclasses.
			/// </summary>
			public Device[] GetArray()
			{
				lock (this)
				{
					if (qty != 0)
					{
						var items = base.GetArray();
						Device[] devs = new Device[items.Length];
						for (int i = 0; i < devs.Length; i++)
						{
							// Copies the record at its concrete class and frees the record's inner
							// strings. The record block itself is freed on the next line.
							devs[i] = UnmarshalDevice(items[i]);
							Marshal.FreeCoTaskMem(items[i]);
						}
						GCHandle.FromIntPtr(ptr).Free();
						// qty was already reset to 0 by NativeArrayPtr.GetArray, so the next call
						// takes the cached path below.
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(devs));
					}

					if (ptr == IntPtr.Zero)
						ptr = GCHandle.ToIntPtr(GCHandle.Alloc(new Device[]{}));

					GCHandle h = GCHandle.FromIntPtr(ptr);
					return (Device[])h.Target;
				}
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					if (ptr == IntPtr.Zero) return;

					// On Dispose every device is disposed so that the nested lists of VTL, LSFS and
					// other device types are released as well; the finalizer leaves that to each
					// device's own finalizer, as a caller may still hold and read the devices.
					var devs = GetArray();
					if (disposing)
						foreach (var dev in devs)
							dev.Dispose(disposing);

					GCHandle.FromIntPtr(ptr).Free();
					ptr = IntPtr.Zero;
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class LicenseFileInfo : NativeObject
		{
			public readonly int id;
			public readonly string name;
			public readonly int majorVersion;
			public readonly int minorVersion;
			public readonly string organization;
			public readonly string email;
			public readonly int maxStorageGb;
			public readonly int processors;
			public readonly int expirationDate;
			public readonly int asmExpDate;
			public readonly int psExpDate;
			public readonly int systemId;
			public readonly string product;
			public readonly string issuer;
			public readonly string scenario;

			/// <summary>
			/// Flags that combine: a plugin value of 3 reads as Unlimited | CfgReview.
			/// </summary>
			[FlagsAttribute]
			public enum PluginFlags
			{
				Unlimited = 0x0001,
				CfgReview = 0x0002,
			};

			/// <summary>
			/// Converted at the private Pair layout, an ANSI string pointer followed by an int per
			/// entry, through the base GetArray&lt;T&gt;.
			/// </summary>
			readonly NativeArray _flags;
			public Dictionary<string, int> flags
			{
				// Builds a new dictionary on each read. Dictionary.Add throws ArgumentException if
				// two entries share a key.
				get {
					Dictionary<string, int> d = new Dictionary<string, int>();
					foreach (var f in _flags.GetArray<Pair>())
						d.Add(f.key, f.value);
					return d;
				}
			}

			readonly NativeArray _plugins;
			public Dictionary<string, PluginFlags> plugins
			{
				get {
					Dictionary<string, PluginFlags> d = new Dictionary<string, PluginFlags>();
					foreach (var f in _plugins.GetArray<Pair>())
						d.Add(f.key, (PluginFlags)f.value);
					return d;
				}
			}

			public override void Dispose(bool disposing)
			{
				lock (this)
				{
					// Each list is converted at the Pair layout before Dispose.
					// NativeArray.Dispose then finds a cached Pair[], which casts to
					// NativeObject[], instead of converting the native block at the NativeObject
					// layout.
					_flags.GetArray<Pair>();
					_flags.Dispose(disposing);
					_plugins.GetArray<Pair>();
					_plugins.Dispose(disposing);
				}
			}

			/// <summary>
			/// Private and nested, so only this class converts these lists and knows their entry
			/// layout.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
			private class Pair : NativeObject
			{
				public string key;
				public int value;
			};
		}

		#endregion


		#region Native functions

		/// <summary>
		/// Writes out a DevicesArray. Its GetArray returns the devices at their concrete classes,
		/// and disposing it also disposes each device's nested lists.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetDevices", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetDevices(IntPtr handle, out DevicesArray device);

		/// <summary>
		/// Returns a plain NativeArray, under the same rule as GetNetInterfaces: read it with
		/// GetArray&lt;T&gt; at its record type before disposing it.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetTargets", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetTargets(IntPtr handle, out NativeArray targets);

		[DllImport("swapi", EntryPoint = "SwListDir", CallingConvention = CallingConvention.StdCall)]
		public static extern int ListDir(IntPtr handle, string path, out NativeArray dirs);

		[DllImport("swapi", EntryPoint = "SwDeleteFile", CallingConvention = CallingConvention.StdCall)]
		public static extern int DeleteFile(IntPtr handle, string path);

		[DllImport("swapi", EntryPoint = "SwGetDiskSize", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetDiskSize(IntPtr handle, string path, out ulong total, out ulong free);

		[DllImport("swapi", EntryPoint = "SwGetDiskProps", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetDiskProps(IntPtr handle, string path, out VolumeProps props);

		/// <summary>
		/// The created device is written out as an ImgDevice, filled from the native record like
		/// any other out record.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwCreateImageFileDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int CreateImageFileDevice(IntPtr handle, ulong size, string name, string location, SectorSize sector, CacheMode cacheMode, ulong cacheSize, string cache2, out ImgDevice device);

		[DllImport("swapi", EntryPoint = "SwCreateHaDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int CreateHaDevice(IntPtr handle, string storage, string name, string target, HaNodeType type,
			HaFailoverType failover, ChannelsHaPartner[] channels, uint countChannels, HaSettingsSyncJournal settingsSyncJournal, HaPartnerParams[] @params, uint count, HaSyncType syncType, string syncSource, ProgressProc callback, out HaDevice device);

		/// <summary>
		/// The new partner is written out as an HaPartner. Its two channel lists stay native until
		/// they are read or the partner is disposed.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwAddHaPartner", CallingConvention = CallingConvention.StdCall)]
		public static extern int AddHaPartner(IntPtr handle, string device, ChannelsHaPartner[] channelsToNewPartner,
			uint countChannelsToNewPartner, ChannelsHaPartner[] channelsToExistPartners, uint countChannelsToExistPartners, HaSettingsSyncJournal settingsSyncJournal, HaPartnerParams @params, out HaPartner partner);

		/// <summary>
		/// countTargets gives how many entries of targets the native side reads.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwRemoveHaPartners", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveHaPartners(IntPtr handle, string device, string[] targets,
			uint countTargets, bool removeData);

		[DllImport("swapi", EntryPoint = "SwCreateTarget", CallingConvention = CallingConvention.StdCall)]
		public static extern int CreateTarget(IntPtr handle, string alias, string name, out Target target);

		[DllImport("swapi", EntryPoint = "SwRemoveTarget", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveTarget(IntPtr handle, string name, bool force);
		
		/// <summary>
		/// The sessions come back as a string list, converted to strings on its first GetArray
		/// call.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetTargetSessions", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetTargetSessions(IntPtr handle, string target, out NativeArrayStr arr);

		[DllImport("swapi", EntryPoint = "SwDisconnectInitiator", CallingConvention = CallingConvention.StdCall)]
		public static extern int DisconnectInitiator(IntPtr handle, string target, string iqnInitiator);

		[DllImport("swapi", EntryPoint = "SwTargetAttachDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int TargetAttachDevice(IntPtr handle, string target, string device);

		[DllImport("swapi", EntryPoint = "SwTargetDetachDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int TargetDetachDevice(IntPtr handle, string target, string device);

		[DllImport("swapi", EntryPoint = "SwRemoveDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveDevice(IntPtr handle, string name, bool removeData, bool force);

		[DllImport("swapi", EntryPoint = "SwResizeDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int ResizeDevice(IntPtr handle, string name, ulong newSize);

		/// <summary>
		/// count gives the length of pathes, which is passed as a pointer only.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwModifySettingsSyncJournal", CallingConvention = CallingConvention.StdCall)]
		public static extern int ModifySettingsSyncJournal(IntPtr handle, string device, TypeSyncJournal typeJournal, TypeSyncStrategy typeStrategy, string[] pathes, uint count);

		/// <summary>
		/// idCmd identifies the switch that was started. IsCompletedSwitchMaintenanceMode takes the
		/// same device and idCmd.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwSwitchMaintenanceMode", CallingConvention = CallingConvention.StdCall)]
		public static extern int SwitchMaintenanceMode(IntPtr handle, string device, bool on, bool force, out UInt64 idCmd);

		/// <summary>
		/// Writes completed as a 4-byte BOOL, the default for bool parameters.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwIsCompletedSwitchMaintenanceMode", CallingConvention = CallingConvention.StdCall)]
		public static extern int IsCompletedSwitchMaintenanceMode(IntPtr handle, string device, UInt64 idCmd, out bool completed);

		[DllImport("swapi", EntryPoint = "SwSetSyncPriority", CallingConvention = CallingConvention.StdCall)]
		public static extern int SetSyncPriority(IntPtr handle, string device, uint syncShareInPercentage);

		[DllImport("swapi", EntryPoint = "SwMarkSynchronized", CallingConvention = CallingConvention.StdCall)]
		public static extern int MarkSynchronized(IntPtr handle, string device);

		/// <summary>
		/// The value string is copied from native memory and then freed by the marshaler.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetDeviceParam", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetDeviceParam(IntPtr handle, string name, string param, out string value);

		/// <summary>
		/// Another plain NativeArray: convert it with GetArray&lt;T&gt; before disposing it.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwGetHaPartners", CallingConvention = CallingConvention.StdCall)]
		public static extern int GetHaPartners(IntPtr handle, string device, out NativeArray partners);

		[DllImport("swapi", EntryPoint = "SwSyncHaDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int SyncHaDevice(IntPtr handle, string device, HaSyncType type, string source);

		[DllImport("swapi", EntryPoint = "SwAddHaPartnerChannel", CallingConvention = CallingConvention.StdCall)]
		public static extern int AddHaPartnerChannel(IntPtr handle, string device, string partner, string ip, ushort port, HaChannelType type);

		[DllImport("swapi", EntryPoint = "SwRemoveHaPartnerChannel", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveHaPartnerChannel(IntPtr handle, string device, string partner, string ip, ushort port, HaChannelType type);

		[DllImport("swapi", EntryPoint = "SwListVtlPatterns", CallingConvention = CallingConvention.StdCall)]
		public static extern int ListVtlPatterns(IntPtr handle, out VtlPatterns patterns);

		[DllImport("swapi", EntryPoint = "SwCreateVtlDevice", CallingConvention = CallingConvention.StdCall)]
		public static extern int CreateVtlDevice(IntPtr handle, string pattern, string name, string location, bool fillStorageSlots, out VtlDevice device);

		/// <summary>
		/// count, maxSizeMb and partSizeMb pass through unchanged.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwCreateVtlTape", CallingConvention = CallingConvention.StdCall)]
		public static extern int CreateVtlTape(IntPtr handle, string device, TapeType type, string barcode, string location, int count, ulong maxSizeMb, ulong partSizeMb, bool unlimited);

		[DllImport("swapi", EntryPoint = "SwDeleteVtlTape", CallingConvention = CallingConvention.StdCall)]
		public static extern int DeleteVtlTape(IntPtr handle, string device, string barcode, bool deleteFiles, bool forget, bool deleteFromCloud);

		/// <summary>
		/// The tape is named by its barcode or, when the barcode is null, by its slot.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwRemoveVtlTape", CallingConvention = CallingConvention.StdCall)]
		public static extern int RemoveVtlTape(IntPtr handle, string device, string barcode, int slot);

		[DllImport("swapi", EntryPoint = "SwInsertVtlTape", CallingConvention = CallingConvention.StdCall)]
		public static extern int InsertVtlTape(IntPtr handle, string device, string barcode, int slot, string pathDirTapesLocation);

		[DllImport("swapi", EntryPoint = "SwListVtlTapes", CallingConvention = CallingConvention.StdCall)]
		public static extern int ListVtlTapes(IntPtr handle, string device, string barcode, string location, bool offlineShelf, out VtlTapes tapes);

		[DllImport("swapi", EntryPoint = "SwWriteProtectVtlTape", CallingConvention = CallingConvention.StdCall)]
		public static extern int WriteProtectVtlTape(IntPtr handle, string device, string barcode, bool protect);

		/// <summary>
		/// Takes no connection handle. The caller must keep a reference to the delegate for as long
		/// as native code may call it, because the function pointer handed over does not keep the
		/// delegate from being collected.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwSetLogger", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int SetLogger(LogLevel level, LoggerProc callback);

		/// <summary>
		/// Takes no connection handle. The result's flags and plugins lists are read through the
		/// Pair layout.
		/// </summary>
		[DllImport("swapi", EntryPoint = "SwReadLicenseFile", CallingConvention = CallingConvention.StdCall)]
		public static extern int ReadLicenseFile(string path, bool verify, out LicenseFileInfo info);

		/// <summary>
		/// Reads the type field, picks the matching class, copies the record at that class, and
		/// then frees the record's inner allocations. It does not free the record block itself;
		/// DevicesArray.GetArray does that.
		/// </summary>
		static Device UnmarshalDevice(IntPtr ptr)
		{
			// Every device class starts with Device's fields, so type sits at the same offset in
			// each one. name and id come first, so the offset is 2 * IntPtr.Size, which is 16 on a
			// 64-bit process.
			DeviceType type = (DeviceType)Marshal.ReadInt32(ptr, (int)Marshal.OffsetOf<Device>("type"));

			Type t = null;
			switch (type) {
				case DeviceType.ImageFile:
					t = typeof(ImgDevice);
					break;
				case DeviceType.LSFS:
					t = typeof(LsfsDevice);
					break;
				case DeviceType.RAM:
					t = typeof(RamDisk);
					break;
				case DeviceType.LWC:
					t = typeof(LwcDevice);
					break;
				case DeviceType.HA:
					t = typeof(HaDevice);
					break;
				case DeviceType.VTL:
					t = typeof(VtlDevice);
					break;
				case DeviceType.DiskBridge:
					t = typeof(DiskBridge);
					break;
				case DeviceType.VirtualDVD:
					t = typeof(VirtualDvd);
					break;
				// SPTI disks, DVDs and unknown SPTI devices share the base layout and are
				// marshaled as plain Device.
				case DeviceType.SPTIDisk:
				case DeviceType.SPTIDvd:
				case DeviceType.SPTIUnknown:
					t = typeof(Device);
					break;
			}

			// A type outside the switch leaves t null, and the method throws instead of guessing a
			// layout.
			if (t != null) {
				object obj = Marshal.PtrToStructure(ptr, t);
				// DestroyStructure runs at the same concrete class, so the strings in the subclass
				// fields are freed as well as the base ones.
				Marshal.DestroyStructure(ptr, t);
				return (Device)obj;
			}
			else throw new Exception("SYLERIX: Unknown device type");
		}

		#endregion

#pragma warning restore CS0649
#pragma warning restore CA1815
	}
}
