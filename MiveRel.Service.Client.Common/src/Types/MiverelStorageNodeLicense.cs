using System;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// License state returned by GetStorageNodeLicenseInfo. ActiveLicenseCount starts at -1 so that
    /// an unreported count differs from zero.
    /// </summary>
    public class MiverelStorageNodeLicense
    {
        /// <summary>
        /// Returns true if no license is installed on the server
        /// </summary>
        public bool LicenseNotInstalled { get; set; }

        /// <summary>
        /// Returns license id
        /// </summary>
        public int LicenseID { get; set; }

        /// <summary>
        /// Returns true if free license is installed
        /// </summary>
        public bool LicenseFree { get; set; }

        /// <summary>
        /// Returns true if trial license is installed
        /// </summary>
        public bool LicenseTrial { get; set; }

        /// <summary>
        /// Returns license expiration date
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Returns license user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Returns license organization
        /// </summary>
        public string Organization { get; set; }

        /// <summary>
        /// MachineID must be provided when license is ordered
        /// </summary>
        public string MachineID { get; set; }

        /// <summary>
        /// Returns trial license days left
        /// </summary>
        public int TrialDaysLeft { get; set; }

        /// <summary>
        /// Returns the maximal overall device size that can be created on ALL storage servers (do not multiply by number of servers)
        /// </summary>
        public long MaxStorageCapacityBytes { get; set; }

        /// <summary>
        /// Returns number of servers that can use the license (for Free license the max number of servers is 1)
        /// If unlimited number of servers is permitted this value will be -1
        /// </summary>
        public int ServersPerLicense { get; set; }

        public string LicensedPlugins { get; set; }

        /// <summary>
        /// Certain types of licenses include SPDK NVMf that permits to serve iSCSI targets via NVMe over Fabric protocol;
        /// in this case the value of the field is "true". If not — "false".
        /// </summary>
        public bool SpdkNvmfAllowed { get; set; }

        public string UnlimitedPlugins { get; set; }

        public string ProductName { get; set; }

        /// <summary>
        /// Raw numeric license type. LicenseType below is the enum form, and nothing here keeps the
        /// two in step.
        /// </summary>
        public int LicenseTypeNumber { get; set; }

        public LicenseTypeEnum LicenseType { get; set; }

        /// <summary>
        /// Computed on every read, in priority order: not installed beats trial, trial beats free,
        /// and anything else is Paid. So LicenseTrial and LicenseFree both true give Trial. There
        /// is no setter, so Newtonsoft writes this value but never reads it back.
        /// </summary>
        public GeneralLicenseType GeneralLicenseType
        {
            get
            {
                if (this.LicenseNotInstalled)
                    return GeneralLicenseType.Unlicensed;
                else if (this.LicenseTrial)
                    return GeneralLicenseType.Trial;
                else
                    return this.LicenseFree ? GeneralLicenseType.Free : GeneralLicenseType.Paid;
            }
        }

        /// <summary>
        /// Returns count of active license. Only for Ultimate license
        /// </summary>
        public int ActiveLicenseCount { get; set; } = -1;

		/// <summary>
		/// Null unless set. SpdkNvmfAllowed appears both here and on the outer class, and nothing
		/// ties the two together.
		/// </summary>
		public LicenseFlags Flags { get; set; }
	}

	/// <summary>
	/// Per-feature switches. Each bool defaults to false, so a flag absent from the payload reads
	/// as false.
	/// </summary>
	public class LicenseFlags
	{
		public bool FileServicesAllowed { get; set; }
		public bool VcenterPluginAllowed { get; set; }
		public bool BackupRepoAllowed { get; set; }
		public bool SwVsanfAllowed { get; set; }
		public bool SpdkNvmfAllowed { get; set; }
		public bool VtlAllowed { get; set; }
		public bool HaAllowed { get; set; }
	}
}
