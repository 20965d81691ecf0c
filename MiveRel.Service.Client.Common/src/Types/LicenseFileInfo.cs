/*
 * Returned by GetLicenseFileInfo. LicenseType is kept as a raw int rather than an enum.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public class LicenseFileInfo
    {
        public int LicenseType { get; set; }

        /// <summary>
        /// Unixtimestamp
        /// </summary>
        public int ExpirationDate { get; set; }
    }
}
